using System;
using System.Linq;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.RalvoRio;
using Resto.Front.Api.RalvoRio.Models;
using Resto.Front.Api.RalvoRio.Properties;
using Resto.Front.Api.Stub;
using Xunit;
using Plugin = Resto.Front.Api.RalvoRio.RalvoRio;

namespace RalvoRio.Tests;

public class ProcessorTests : Harness
{
    /// <summary>
    /// Pays on the Main type with a new operation id. The last argument is null.
    /// </summary>
    private void Pay(decimal sum, Order order) =>
        Plugin.MainProcessor.Pay(sum, order, new PaymentItem { Type = Main, Sum = sum }, Guid.NewGuid(), Bar, Waiter, Host, Printer, Host.ViewManager, null);

    [Fact]
    public void CollectDataAsksForTheGuestWhenNoneIsBound()
    {
        var order = NewOrder(200, 150);
        // The queued phone answers the guest dialog.
        Host.ViewManager.Answers.Enqueue(new PhoneInputDialogResult(Anna));

        Plugin.MainProcessor.CollectData(order.Id, Main.Id, Waiter, Printer, Host.ViewManager, null);

        Assert.Equal("Anna", Data(order.Id).response.name);
        Assert.Equal(Waiter.Name, Plugin.API.CashierName);
        // Anna's 12-character phone is logged with its first 8 characters as asterisks, leaving
        // 0001.
        Assert.Contains(Host.LogLines, l => l.Contains("Buyer ********0001,"));
    }

    [Fact]
    public void CollectDataFailsForAnUnknownGuestAndForAPrecheque()
    {
        Host.ViewManager.Answers.Enqueue(new PhoneInputDialogResult("+70000000000"));
        var unknown = NewOrder(200, 150);
        var e = Assert.Throws<PaymentActionFailedException>(() => Plugin.MainProcessor.CollectData(unknown.Id, Main.Id, Waiter, Printer, null, null));
        Assert.Equal(Ui.ClientNotFound, e.Message);

        // The flag and the Bill status make CollectData refuse before any guest is bound, so no
        // record is created.
        Settings.Default.HidePluginOnPrecheque = true;
        var billed = NewOrder(200, 150);
        billed.Status = OrderStatus.Bill;
        e = Assert.Throws<PaymentActionFailedException>(() => Plugin.MainProcessor.CollectData(billed.Id, Main.Id, Waiter, Printer, Host.ViewManager, null));
        Assert.Equal(Ui.OrderInPrechequeCannotBindGuest, e.Message);
        Assert.Null(Data(billed.Id));
    }

    [Fact]
    public void PayWritesOffAndPrintsTheReceiptSlip()
    {
        var order = CheckedIn(Anna);
        Pay(100, order);

        // 300 - 100 + 12.5 = 212.5. The 12.5 is 5% of the 250 left after the write-off.
        Assert.Equal(212.5m, Balance(Anna));
        Assert.True(Data(order.Id).paid);
        var slip = Printer.Printed.Single();
        Assert.Equal("1001", slip.Element("qrcode").Value);
        Assert.Equal(new[] { "Списано: 100", "Начислено: 12.5", "Баланс: 212.5", "Карта 1001" }, slip.Elements("left").Select(x => x.Value));
    }

    [Fact]
    public void PayRefusesWhatTheServiceRefuses()
    {
        var order = CheckedIn(Anna);
        var e = Assert.Throws<PaymentActionFailedException>(() => Pay(1000, order));
        // The service's own refusal text becomes the exception message.
        Assert.Equal("not enough bonuses", e.Message);
        Assert.Equal(300m, Balance(Anna));
        Assert.NotEqual(true, Data(order.Id).processed);
    }

    [Fact]
    public void PayAsksForTheSmsCodeWhenTheServiceWantsOne()
    {
        var order = CheckedIn(Boris);
        // "0000" is queued as the code entered. The payment fails and Boris keeps 1000.
        Host.ViewManager.Answers.Enqueue("0000");
        Assert.Throws<PaymentActionFailedException>(() => Pay(100, order));
        Assert.Equal(1000m, Balance(Boris));
    }

    [Fact]
    public void ReturnCancelsThePurchaseOnce()
    {
        var order = CheckedIn(Anna);
        // Before the purchase the service refuses the cancel, which leaves the order to a later return.
        Plugin.MainProcessor.EmergencyCancelPayment(100, order.Id, Main.Id, Guid.NewGuid(), Bar, Waiter, Printer, Host.ViewManager, null);
        Pay(100, order);
        // The return cancels the purchase and gives back 300. The following emergency cancel sends
        // nothing more.
        Plugin.MainProcessor.ReturnPayment(100, order.Id, Main.Id, Guid.NewGuid(), Bar, Waiter, Printer, Host.ViewManager, null);
        Plugin.MainProcessor.EmergencyCancelPayment(100, order.Id, Main.Id, Guid.NewGuid(), Bar, Waiter, Printer, Host.ViewManager, null);

        Assert.Equal(300m, Balance(Anna));
        Assert.Equal(2, Sent("purchase-cancel").Count);
        // A new ListStorage reads the file, so the canceled flag was saved to disk.
        Assert.True(new ListStorage<StorageItem>("data.json").GetData(order.Id).canceled);
    }

    [Fact]
    public void SilentPaymentNeedsNoSmsOrAVerifiedOneInKioskMode()
    {
        var anna = CheckedIn(Anna);
        var boris = CheckedIn(Boris);
        // An order with no bound guest cannot be paid silently.
        Assert.False(Plugin.MainProcessor.CanPaySilently(10, NewOrder(10).Id, Main.Id, null));
        Assert.True(Plugin.MainProcessor.CanPaySilently(10, anna.Id, Main.Id, null));
        Assert.False(Plugin.MainProcessor.CanPaySilently(10, boris.Id, Main.Id, null));

        Data(boris.Id).sms_verified = true;
        // A verified SMS alone is not enough. It takes kiosk mode as well.
        Assert.False(Plugin.MainProcessor.CanPaySilently(10, boris.Id, Main.Id, null));
        Settings.Default.kiosk_mode = true;
        Assert.True(Plugin.MainProcessor.CanPaySilently(10, boris.Id, Main.Id, null));
    }

    [Fact]
    public void DiscountPaymentCannotBeAddedByHand()
    {
        Assert.Throws<PaymentActionFailedException>(() => Plugin.DiscountProcessor.CollectData(NewOrder(10, 20).Id, DiscountPayment.Id, Waiter, Printer, Host.ViewManager, null));
    }

    [Fact]
    public void DiscountPaymentReturnCancelsThePurchaseOnce()
    {
        var order = CheckedIn(Anna);
        // Before the purchase, this return is refused like the early emergency cancel above. It is
        // one of the two cancels counted.
        Plugin.DiscountProcessor.ReturnPaymentSilently(0, order.Id, DiscountPayment.Id, Guid.NewGuid(), Bar, Waiter, Printer, null);
        Pay(100, order);
        Plugin.DiscountProcessor.ReturnPaymentSilently(0, order.Id, DiscountPayment.Id, Guid.NewGuid(), Bar, Waiter, Printer, null);
        Plugin.DiscountProcessor.EmergencyCancelPaymentSilently(0, order.Id, DiscountPayment.Id, Guid.NewGuid(), Bar, Waiter, Printer, null);

        Assert.Equal(300m, Balance(Anna));
        Assert.Equal(2, Sent("purchase-cancel").Count);
    }

    [Fact]
    public void DeletingTheDiscountPaymentRemovesThePluginPaymentsAndDiscount()
    {
        // A zero timeout, so the deletion's follow-up work starts at once.
        Settings.Default.logout_timeout = 0;
        var order = CheckedIn(Boris);
        Host.AddPaymentItem(100, 0, 100, Main, order, null);
        // 35 is Boris's 10% discount on 350.
        Host.AddPaymentItem(35, 35, 35, DiscountPayment, order, null);
        Host.AddPaymentItem(180, null, null, Cash, order, null);

        // Deleting the discount payment also removes the Main payment. Only Cash is left.
        Plugin.DiscountProcessor.OnPaymentDeleting(order, order.Payments[1], Waiter, Host, Printer, Host.ViewManager, null);

        Assert.Equal(new[] { Cash }, order.Payments.Select(p => p.Type));
        // The discount and the storage record go away asynchronously.
        Eventually(() => DiscountSum(order) == 0 && Data(order.Id) == null);
    }
}
