using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.RalvoRio;
using Resto.Front.Api.RalvoRio.Models;
using Resto.Front.Api.RalvoRio.Properties;
using Resto.Front.Api.Stub;
using Services;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RalvoRio.Tests;

/// <summary>
/// Starts each test behind the plug-in's constructor (which needs WPF and ends at the licence):
/// the in-memory host fills PluginContext, the loyalty stand-in runs on a free loopback port, and
/// Storage, API and the processors are set as the constructor sets them.
/// </summary>
public abstract class Harness : IDisposable
{
    protected const string Anna = "+79990000001";   // no SMS, balance 300, no discount
    protected const string Boris = "+79990000002";  // SMS for write-off, balance 1000, 10% group discount

    protected readonly Host Host;
    protected readonly LoyaltyService Service;
    protected readonly Resto.Front.Api.RalvoRio.RalvoRio Plugin;
    /// <summary>
    /// Main and DiscountPayment carry the two keys the plugin's payment types use. Cash has an
    /// empty key and plays a payment that belongs to someone else.
    /// </summary>
    protected readonly PaymentType Main = new PaymentType { Name = "DrabeTor Payment", Key = "DrabeTorPayment" };
    protected readonly PaymentType DiscountPayment = new PaymentType { Name = "DrabeTor Discount", Key = "DrabeTorDiscount" };
    protected readonly PaymentType Cash = new PaymentType { Name = "Cash", Key = "" };
    protected readonly DiscountType Discount = new DiscountType { Name = "DrabeTor" };
    protected readonly User Waiter = new User { Name = "Olga" };
    protected readonly PointOfSale Bar = new PointOfSale { Name = "Bar" };
    protected readonly ReceiptPrinter Printer = new ReceiptPrinter();

    protected Harness()
    {
        // Settings.Default outlives each test instance, and tests switch flags such as kiosk_mode.
        // Resetting here keeps one test's settings from leaking into the next.
        Settings.Default.Reset();
        // A new GUID folder per test means no storage file from an earlier test is ever picked up.
        // Dispose deletes the folder again.
        Host = new Host(Path.Combine(Path.GetTempPath(), "ralvorio-tests", Guid.NewGuid().ToString())).Install();
        Host.PaymentTypes.AddRange(new[] { Main, DiscountPayment, Cash });
        Host.DiscountTypes.Add(Discount);
        Service = new LoyaltyService(JsonServer.FreePort(), new Seed
        {
            groups = { new Group { id = "1", name = "Base" }, new Group { id = "2", name = "Gold", discount_percent = 10 } },
            promocodes = { ["WELCOME5"] = 5 },
            buyers =
            {
                new Buyer { phone = Anna, card_number = "1001", name = "Anna", group_id = "1", balance = 300 },
                new Buyer { phone = Boris, card_number = "1002", name = "Boris", group_id = "2", balance = 1000, write_off_confirmation_required = true },
            }
        });
        // Tests that imitate an outage swap this for a port nothing listens on, then put it back.
        Settings.Default.ApiPath = $"localhost:{Service.Port}/api";
        // The order-change test leaves an OrderScreen in this static, so it is cleared before the
        // next test.
        Resto.Front.Api.RalvoRio.RalvoRio.screen = null;
        Resto.Front.Api.RalvoRio.RalvoRio.Storage = new ListStorage<StorageItem>("data.json");
        // Built after Reset, so the token is always the default one.
        Resto.Front.Api.RalvoRio.RalvoRio.API = new Api { Token = Settings.Default.Token };
        Resto.Front.Api.RalvoRio.RalvoRio.DiscountProcessor = new DrabeTorDiscountProcessor();
        Resto.Front.Api.RalvoRio.RalvoRio.MainProcessor = new DrabeTorPaymentProcessor();
        // GetUninitializedObject skips the constructor, so every instance field keeps its default.
        // Only what the statics above provide is set up.
        Plugin = (Resto.Front.Api.RalvoRio.RalvoRio)FormatterServices.GetUninitializedObject(typeof(Resto.Front.Api.RalvoRio.RalvoRio));
    }

    public void Dispose()
    {
        Service.Dispose();
        try
        {
            // Deletes recursively. An IOException, such as a file still held open, is ignored, so
            // cleanup never fails a test.
            Directory.Delete(Host.DataDirectory, true);
        }
        catch (IOException)
        {
        }
    }

    /// <summary>Calls a handler of the plug-in by name, as the host calls what was registered.</summary>
    protected object Call(string name, params object[] args)
    {
        // A handler matches by name, by argument count, and by each argument being null or an
        // instance of its parameter type. Single throws if no handler matches or more than one
        // does.
        var method = typeof(Resto.Front.Api.RalvoRio.RalvoRio).GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static)
            .Single(m => m.Name == name && m.GetParameters().Length == args.Length &&
                         m.GetParameters().Zip(args, (p, a) => a == null || p.ParameterType.IsInstanceOfType(a)).All(x => x));
        try
        {
            // Static handlers are invoked without a target. Instance handlers run on the
            // uninitialised Plugin.
            return method.Invoke(method.IsStatic ? null : Plugin, args);
        }
        catch (TargetInvocationException e)
        {
            // Rethrows the handler's own exception, so Assert.Throws can name its real type.
            throw e.InnerException;
        }
    }

    /// <summary>A LoyaltyExchange operation, called as another plug-in calls it.</summary>
    protected JObject Exchange(string operation, object request)
    {
        // The four values travel as one ValueTuple argument, so the handler found must take a
        // single parameter of exactly that tuple type. An empty answer becomes null.
        var answer = (string)Call(operation, (JsonConvert.SerializeObject(request), "LoyaltyExchange", 1, Guid.Empty));
        return string.IsNullOrEmpty(answer) ? null : JObject.Parse(answer);
    }

    protected Order NewOrder(params decimal[] prices)
    {
        // Numbers follow the host's order count: the first order gets 1, the next 2.
        var order = new Order { Number = Host.Orders.Count + 1, Waiter = Waiter, Cashier = Waiter, PointOfSale = Bar };
        for (var i = 0; i < prices.Length; i++)
        {
            order.ItemList.Add(new ProductItem { Product = new Product { Name = "Dish " + i, Price = prices[i] }, Price = prices[i] });
        }
        return Host.AddOrder(order);
    }

    protected Order CheckedIn(string phone, string promocode = null, params decimal[] prices)
    {
        // With no prices given, the order is 200 + 150 = 350. Passing prices needs an explicit
        // promocode argument, because it comes first.
        var order = NewOrder(prices.Length == 0 ? new[] { 200m, 150m } : prices);
        // Fails the test at once if the check-in was refused, so later steps can rely on a bound
        // guest.
        Assert.False((bool)Exchange("Checkin", new { orderId = order.Id, number = phone, promocode })["error"]);
        return order;
    }

    protected static StorageItem Data(Guid orderId) => Resto.Front.Api.RalvoRio.RalvoRio.Storage.GetData(orderId);
    protected decimal Balance(string phone) => Service.Find(phone).balance;
    protected decimal Sum(Order order, PaymentType type) => order.Payments.Where(p => p.Type == type).Sum(p => p.Sum);
    protected static decimal DiscountSum(Order order) => order.AppliedDiscounts.Sum(d => d.DiscountSum);
    protected List<JObject> Sent(string method) => Service.Requests.Where(r => r.method == method).Select(r => r.body).ToList();
    protected static EntityChangedEventArgs<T> Changed<T>(T order) => new EntityChangedEventArgs<T>(order, EntityEventType.Updated);

    protected static void Eventually(Func<bool> condition, int seconds = 5)
    {
        // Polls every 100 ms until the condition holds or the time runs out.
        var until = DateTime.Now.AddSeconds(seconds);
        while (!condition() && DateTime.Now < until)
        {
            Thread.Sleep(100);
        }
        // Checks the condition once more, so a result that lands right at the deadline still
        // passes.
        Assert.True(condition());
    }
}
