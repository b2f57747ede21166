/*
 * Drives the plugin's order-lifecycle handlers: precheque and cheque printing, the payment screen,
 * splits, storno, session closing, delivery, screen and order events. Each is driven by direct
 * calls or through Harness.Call. Outages are imitated by pointing Settings.Default.ApiPath at a
 * free port with no listener and then back, which checks what is kept for a later resend. Expected
 * sums come from the default 200 + 150 order. Anna's purchase accrues 17.5 on 350, and WELCOME5
 * gives 17.5 there and 20 on 400.
 */
using System;
using System.Linq;
using System.Threading;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.RalvoRio.Properties;
using Resto.Front.Api.Stub;
using Services;
using Xunit;
using Plugin = Resto.Front.Api.RalvoRio.RalvoRio;

namespace RalvoRio.Tests;

public class OrderFlowTests : Harness
{
    /// <summary>
    /// Texts of the &lt;left&gt; elements only, in order. Other elements such as qrcode are
    /// skipped.
    /// </summary>
    private static string[] Lines(System.Xml.Linq.XElement doc) => doc.Elements("left").Select(e => e.Value).ToArray();

    [Fact]
    public void PrechequeShowsTheServiceTextOrThePrechequeText()
    {
        // <BREAK> separates lines of the precheque text.
        Settings.Default.PrechequeText = "Thank you<BREAK>Come again";
        var bound = CheckedIn(Anna);
        Assert.Equal(new[] { "Anna", "Баланс: 300", "Можно списать: 175" }, Lines(((ChequeExtensions)Call("BillChequePrinting", bound.Id)).AfterFooter));

        var plain = NewOrder(100, 50);
        Assert.Equal(new[] { "Thank you", "Come again" }, Lines(((ChequeExtensions)Call("BillChequePrinting", plain.Id)).AfterFooter));
        // The ?. lets the test pass whether the unbound order has no record or one without a
        // response.
        Assert.Null(Data(plain.Id)?.response);

        var scanned = NewOrder(100, 50);
        // A card number left in this ExternalData key finds Anna during printing, and it is stored
        // as the identifier.
        scanned.ExternalData["arbus.iikowaiter.checkinscannedvalue"] = "1001";
        Assert.Equal("Anna", Lines(((ChequeExtensions)Call("BillChequePrinting", scanned.Id)).AfterFooter)[0]);
        Assert.Equal("1001", Data(scanned.Id).identifier);
    }

    [Fact]
    public void GuestIsTakenFromTheLastItemCommentWhenSet()
    {
        // Only with this flag set is the last item's comment read as the guest's phone.
        Settings.Default.process_order_comments = true;
        var order = NewOrder(100, 50);
        ((ProductItem)order.Items.Last()).Comment = new ItemComment { Comment = Anna };
        Call("BillChequePrinting", order.Id);
        Assert.Equal("Anna", Data(order.Id).response.name);
    }

    [Fact]
    public void DoneChequeRegistersThePurchaseAndResendsAfterARefusal()
    {
        // A record whose order the host no longer knows does not stop the resend of the others.
        Plugin.Storage.AddData(new Resto.Front.Api.RalvoRio.Models.StorageItem { orderId = Guid.NewGuid(), processed = false }, false);
        var order = CheckedIn(Anna);
        var port = Service.Port;
        // Nothing listens on the new port, so the purchase fails. The record stays unprocessed
        // with one try counted.
        Settings.Default.ApiPath = $"127.0.0.1:{JsonServer.FreePort()}/api";

        Assert.Null(Plugin.OnCashRegisterChequePrinted(order.Id));
        Assert.Equal(false, Data(order.Id).processed);
        Assert.Equal(1, Data(order.Id).tries);

        Settings.Default.ApiPath = $"localhost:{port}/api";
        // The cast makes args a one-element array holding null. A bare null would reach Call as a
        // null array.
        Call("send_unprocessed", (object)null);
        Assert.True(Data(order.Id).processed);
        // 300 + 17.5 accrued on the 350 purchase.
        Assert.Equal(317.5m, Balance(Anna));
        Assert.Contains(Host.Messages, m => m.Contains("17.5"));
        // A processed order is not sent again when its cheque is printed a second time.
        Assert.Null(Plugin.OnCashRegisterChequePrinted(order.Id));
        Assert.Single(Sent("purchase"));
    }

    [Fact]
    public void ChequeTextOfTheServiceIsReturned()
    {
        var order = CheckedIn(Anna);
        var cheque = Plugin.OnCashRegisterChequePrinted(order.Id);
        // The card number goes into the qrcode element.
        Assert.Equal("1001", cheque.AfterCheque.Element("qrcode").Value);
        Assert.Contains("Начислено: 17.5", Lines(cheque.AfterCheque));
    }

    [Fact]
    public void PaymentScreenRecomputesDiscountAndKeepsTheFixedWriteOff()
    {
        var order = CheckedIn(Anna, "WELCOME5");
        Exchange("Payment", new { orderId = order.Id, sum = 100 });
        var screen = new PaymentScreen { Order = order };

        // The casts give the tuple the interface element types the handler's parameter declares. A
        // tuple of the concrete types would not match in Call.
        Call("NavigateToPaymentScreen", ((IOrder)order, (Resto.Front.Api.Data.Organization.IPointOfSale)Bar, (Resto.Front.Api.IOperationService)Host, (Resto.Front.Api.UI.IViewManager)Host.ViewManager, (Resto.Front.Api.OperationContexts.INavigatingToPaymentScreenOperationContext)screen));

        // 5% of 350 from WELCOME5. The 100 write-off made earlier stays as it was.
        Assert.Equal(17.5m, DiscountSum(order));
        Assert.Equal(100m, Sum(order, Main));
        Assert.Equal(Anna, screen.ChequeAdditionalInfo.CustomerPhone);
        Assert.True(screen.ChequeAdditionalInfo.NeedPrintReceipt);
    }

    [Fact]
    public void SplitOrdersShareTheWriteOffByItem()
    {
        var order = CheckedIn(Anna);
        Exchange("Payment", new { orderId = order.Id, sum = 100 });
        // Each new order gets one item of the original: 200 and 150.
        var first = Host.AddOrder(new Order { PointOfSale = Bar });
        first.ItemList.Add(order.Items[0]);
        var second = Host.AddOrder(new Order { PointOfSale = Bar });
        second.ItemList.Add(order.Items[1]);

        Call("OrderSplit", ((IOrder)order, new[] { first.Id, second.Id }, (Resto.Front.Api.Data.Security.IUser)Waiter));

        Assert.Null(Data(order.Id));
        // Each part's write-off equals half its item's price: 200 → 100, 150 → 75. The original
        // record is removed.
        Assert.Equal(100m, Data(first.Id).write);
        Assert.Equal(75m, Data(second.Id).write);
        Assert.Equal(Anna, Data(second.Id).response.phone);
    }

    [Fact]
    public void StornoCancelsThePurchaseOnce()
    {
        var order = CheckedIn(Anna);
        var unsent = CheckedIn(Anna);
        // The purchase goes out, so Anna now has 300 + 17.5.
        Plugin.OnCashRegisterChequePrinted(order.Id);
        Assert.Equal(317.5m, Balance(Anna));
        var port = Service.Port;
        Settings.Default.ApiPath = $"127.0.0.1:{JsonServer.FreePort()}/api";
        // With the service gone, the second order's purchase is never registered.
        Plugin.OnCashRegisterChequePrinted(unsent.Id);

        // A cancel that does not reach the service is sent again by the next storno.
        Assert.Throws<System.Net.WebException>(() => Call("OrderStorning", ((IOrder)order, Guid.Empty, (Resto.Front.Api.Data.Security.IUser)Waiter)));
        Assert.Throws<System.Net.WebException>(() => Call("OrderStorning", ((IOrder)unsent, Guid.Empty, (Resto.Front.Api.Data.Security.IUser)Waiter)));
        Settings.Default.ApiPath = $"localhost:{port}/api";
        Call("OrderStorning", ((IOrder)order, Guid.Empty, (Resto.Front.Api.Data.Security.IUser)Waiter));
        // The second storno of the same order sends no further cancel.
        Call("OrderStorning", ((IOrder)order, Guid.Empty, (Resto.Front.Api.Data.Security.IUser)Waiter));
        // A storned order whose purchase never went out is not sent by the offline resend.
        Call("send_unprocessed", (object)null);

        // The single cancel takes the 17.5 back, leaving 300. The never-sent purchase stays
        // unsent, so "purchase" counts one.
        Assert.Equal(300m, Balance(Anna));
        Assert.Single(Sent("purchase-cancel"));
        Assert.Single(Sent("purchase"));
        Assert.True(Data(order.Id).canceled);
    }

    [Fact]
    public void CafeSessionClosingClearsStorage()
    {
        CheckedIn(Anna);
        Call("CafeSessionClosing", ((Resto.Front.Api.UI.IReceiptPrinter)Printer, (Resto.Front.Api.UI.IViewManager)Host.ViewManager));
        Assert.Empty(Plugin.Storage.GetAllData());
        // The storage file is rewritten as an empty JSON array, not just cleared in memory.
        Assert.Equal("[]", System.IO.File.ReadAllText(System.IO.Path.Combine(Host.DataDirectory, "data.json")));
    }

    [Fact]
    public void ClosedDeliveryOrderRegistersThePurchase()
    {
        // With this flag the purchase is sent with a sale channel, here "delivery".
        Settings.Default.use_sale_channel = true;
        var order = CheckedIn(Anna);
        order.Status = OrderStatus.Closed;
        // A closed delivery order registers its purchase right away, with no cheque printed.
        Plugin.OnNext(Changed<Resto.Front.Api.Data.Orders.IDeliveryOrder>(order));

        Assert.True(Data(order.Id).processed);
        Assert.Equal("delivery", (string)Sent("purchase").Single()["sale_channel"]);
    }

    /// <summary>
    /// Stands for any screen that is not an order screen.
    /// </summary>
    private class MenuScreen : IScreen { }

    [Fact]
    public void ScreenChangeShowsAndHidesTheGuestOnTheDisplay()
    {
        using var display = new DisplayService(JsonServer.FreePort());
        Settings.Default.display_enabled = true;
        Settings.Default.display_url = $"http://127.0.0.1:{display.Port}";
        var order = CheckedIn(Anna);

        Plugin.OnNext(new MenuScreen());
        Assert.Null(display.Shown);
        // The cast picks the IScreen overload of OnNext.
        Plugin.OnNext((IScreen)new OrderScreen { Order = order });
        Assert.Equal("Anna", (string)display.Shown["userInformation"]);
        // StartsWith, because more text may follow the write-off limit.
        Assert.StartsWith("Можно списать: 175", (string)display.Shown["additionalInformation5"]);
        Plugin.OnNext(new MenuScreen());
        Assert.Null(display.Shown);
    }

    [Fact]
    public void PaymentScreenUpdateMovesThePluginPaymentLast()
    {
        var order = CheckedIn(Anna);
        // The plugin's payment is added first and Cash after it. The update is expected to reverse
        // that.
        Host.AddPaymentItem(100, 0, 175, Main, order, null);
        Host.AddPaymentItem(250, null, null, Cash, order, null);
        Host.CurrentPaymentScreen = new PaymentScreen { Order = order };

        Call("PaymentScreenUpdated", ((Resto.Front.Api.OperationContexts.IPaymentScreenUpdatedContext)Host.CurrentPaymentScreen, (Resto.Front.Api.UI.IViewManager)Host.ViewManager));

        // Reordering happens asynchronously, so the test polls.
        Eventually(() => order.Payments.Last().Type == Main);
        Assert.Equal(new[] { 250m, 100m }, order.Payments.Select(p => p.Sum));
        // The limit of 175 stays on the moved payment.
        Assert.Equal(175m, order.Payments.Last().MaxSum);
    }

    [Fact]
    public void OrderChangeIsRecomputedAfterAQuietSecond()
    {
        var order = CheckedIn(Anna, "WELCOME5");
        Assert.Equal(17.5m, DiscountSum(order));
        Plugin.screen = new OrderScreen { Order = order };
        Host.CurrentOrder = order;

        // The total rises from 350 to 400.
        order.ItemList.Add(new ProductItem { Product = new Product { Name = "Tea" }, Price = 50 });
        Plugin.OnNext(Changed<IOrder>(order));
        // 300 ms later the discount is still 17.5, so the recompute waits for the order to stay
        // unchanged.
        Thread.Sleep(300);
        Assert.Equal(17.5m, DiscountSum(order));
        // 5% of 400 = 20, expected within the polling window.
        Eventually(() => DiscountSum(order) == 20m);

        order.Status = OrderStatus.Closed;
        Plugin.OnNext(Changed<IOrder>(order));
        // Closing the order registers the purchase at once, with no wait.
        Assert.True(Data(order.Id).processed);
    }
}
