/*
 * Unit tests for the order rules: which legal name an order or point of sale maps to, how SetType
 * keeps a payment or discount within its bounds and retries on failure, how a surcharge is
 * reported to the service, and how GetCheque turns order items into numbered cheque lines. Each
 * test builds orders through the Harness helpers and checks the plugin's static helpers directly,
 * so the tests depend on no order of execution.
 */
using System;
using System.Collections.Specialized;
using System.Linq;
using Newtonsoft.Json.Linq;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.RalvoRio;
using Resto.Front.Api.RalvoRio.Properties;
using Resto.Front.Api.Stub;
using Xunit;
using Plugin = Resto.Front.Api.RalvoRio.RalvoRio;

namespace RalvoRio.Tests;

public class RuleTests : Harness
{
    [Fact]
    public void LegalNameFollowsThePointOfSaleMapping()
    {
        // Each mapping entry is a "point of sale|legal name" pair, and the lookup compares
        // point-of-sale names.
        Settings.Default.legal_mapping = new StringCollection { "Bar|Bar LLC", "Terrace|Terrace LLC" };
        var order = NewOrder(10, 20);
        order.PointOfSale = new PointOfSale { Name = "Terrace" };

        // The same mapping is reached from an order id, a point-of-sale object and a bare name, so
        // all three overloads are expected to agree.
        Assert.Equal("Terrace LLC", Plugin.GetLegalName(order.Id));
        Assert.Equal("Bar LLC", Plugin.GetLegalName(Bar));
        Assert.Equal("Bar LLC", Plugin.GetLegalName("Bar"));
        // A point of sale with no mapping entry yields null rather than a default name.
        Assert.Null(Plugin.GetLegalName(new PointOfSale { Name = "Hall" }));
        order.Status = OrderStatus.Closed;
        // Once the order is closed, the order overload returns null even though its point of sale
        // still maps to "Terrace LLC".
        Assert.Null(Plugin.GetLegalName((IOrder)order));
    }

    [Fact]
    public void SetTypeKeepsThePaymentWithinItsBoundsAndLeavesAnEqualOneAlone()
    {
        var order = NewOrder(200, 150);
        // The requested sum of 500 is capped at the maximum of 120, and the payment is created
        // with MinSum 0 and MaxSum 120.
        Assert.Null(Helper.SetType(Main, order.Id, 500, 0, 120, Host));
        var payment = order.Payments.Single();
        Assert.Equal((120m, 0m, 120m), (payment.Sum, payment.MinSum.Value, payment.MaxSum.Value));

        var revision = order.Revision;
        Assert.Null(Helper.SetType(Main, order.Id, 120, 0, 120, Host));
        // Asking again for the same 120 makes no edit, which the unchanged order revision shows.
        Assert.Equal(revision, order.Revision);

        // A sum of zero removes the payment instead of leaving a zero-sum one.
        Assert.Null(Helper.SetType(Main, order.Id, 0, 0, 0, Host));
        Assert.Empty(order.Payments);
    }

    [Fact]
    public void SetTypeTriesAgainAndReportsTheLastError()
    {
        var order = NewOrder(200, 150);
        order.Status = OrderStatus.Bill;
        // A billed order rejects the change, and with three tries the log must show the final "Try
        // 3 of 3" attempt before the error text is returned.
        Assert.False(string.IsNullOrEmpty(Helper.SetType(Main, order.Id, 50, 0, 50, Host, 3)));
        Assert.Contains(Host.LogLines, l => l.Contains("Try 3 of 3"));
        // For the discount, the message returned is the last error the order raised.
        Assert.Equal("Order is billed, cannot apply discount", Helper.SetType(Discount, order.Id, 30, 30, 30, Host, 2));
        Assert.Empty(order.Payments);
    }

    [Fact]
    public void SetTypeForTheDiscountGoesThroughSetDiscountOnce()
    {
        var order = NewOrder(200, 150);
        // A first successful discount returns null, while repeating it with equal values returns
        // an empty string and leaves the revision as it was.
        Assert.Null(Helper.SetType(Discount, order.Id, 30, 30, 30, Host));
        var revision = order.Revision;
        Assert.Equal("", Helper.SetType(Discount, order.Id, 30, 30, 30, Host));
        Assert.Equal(revision, order.Revision);
        // Setting the discount to zero removes it from the order.
        Helper.SetType(Discount, order.Id, 0, 0, 0, Host);
        Assert.Empty(order.AppliedDiscounts);
    }

    [Fact]
    public void SurchargeIsFoldedIntoTheAmountSentToTheService()
    {
        // A ResultSum of 220 on the first item is a surcharge, and it is checked on both the
        // cheque-printed path and the Pay path.
        var closed = CheckedIn(Anna);
        ((ProductItem)closed.Items[0]).ResultSum = 220;
        Plugin.OnCashRegisterChequePrinted(closed.Id);

        var paid = CheckedIn(Anna);
        ((ProductItem)paid.Items[0]).ResultSum = 220;
        Plugin.MainProcessor.Pay(10, paid, new PaymentItem { Type = Main }, Guid.NewGuid(), Bar, Waiter, Host, Printer, Host.ViewManager, null);

        foreach (var purchase in Sent("purchase"))
        {
            // The surcharge is added to the item amount and the discount stays 0, instead of being
            // sent as a negative discount.
            Assert.Equal((220m, 0m), ((decimal)purchase["items"][0]["amount"], (decimal)purchase["items"][0]["discount"]));
            Assert.Equal((150m, 0m), ((decimal)purchase["items"][1]["amount"], (decimal)purchase["items"][1]["discount"]));
        }
    }

    [Fact]
    public void ChequeListsDishesWithPaidModifiersThenSplitDishes()
    {
        var order = new Order();
        // Amount is Price times Amount, 100 × 2 = 200, and the discount is 200 − 180 = 20; Cheese
        // works the same way, 50 × 2 = 100 less 80.
        var dish = new ProductItem { Product = new Product { Name = "Pasta" }, Price = 100, Amount = 2, ResultSum = 180 };
        dish.Modifiers.Add(new ModifierItem { Product = new Product { Name = "Cheese" }, Price = 50, Amount = 2, ResultSum = 80 });
        // A zero-price modifier such as Salt is expected to be left off the cheque.
        dish.Modifiers.Add(new ModifierItem { Product = new Product { Name = "Salt" }, Price = 0 });
        var pizza = new CompoundItem
        {
            PrimaryComponent = new Component { Product = new Product { Name = "Margherita" }, Price = 300, Cost = 280 },
            SecondaryComponent = new Component { Product = new Product { Name = "Pepperoni" }, Price = 200, Cost = 200 },
        };
        ((Component)pizza.PrimaryComponent).ModifierList.Add(new ModifierItem { Product = new Product { Name = "Olives" }, Price = 20 });
        pizza.Common.Add(new ModifierItem { Product = new Product { Name = "Crust" }, Price = 10 });
        order.ItemList.Add(pizza);
        order.ItemList.Add(dish);
        // Deleted items are skipped, so "Gone" must not appear.
        order.ItemList.Add(new ProductItem { Product = new Product { Name = "Gone" }, Price = 5, Deleted = true });
        order.ItemList.Add(new ProductItem { Product = new Product { Name = "Tea" }, Price = 70 });

        var cheque = Helper.GetCheque(order, null, null);

        // Plain dishes come first with their paid modifiers, even though the pizza was added
        // first. Split dishes follow: primary component, its modifiers, secondary component, then
        // the common modifiers.
        Assert.Equal(new[] { "Pasta", "Cheese", "Tea", "Margherita", "Olives", "Pepperoni", "Crust" }, cheque.Select(c => c.product));
        Assert.Equal(Enumerable.Range(0, 7), cheque.Select(c => c.position));
        Assert.Equal(new[] { 200m, 100m, 70m, 300m, 20m, 200m, 10m }, cheque.Select(c => c.amount));
        // For a component the discount is Price minus Cost, so Margherita gives 300 − 280 = 20 and
        // Pepperoni gives 0.
        Assert.Equal(new[] { 20m, 20m, 0m, 20m, 0m, 0m, 0m }, cheque.Select(c => c.discount));
    }
}
