using System;
using System.Linq;
using Resto.Front.Api.RalvoRio.Properties;
using Xunit;

namespace RalvoRio.Tests;

public class LoyaltyExchangeTests : Harness
{
    [Fact]
    public void LoyaltySettingsTellWhatTheGuestCanBeFoundBy()
    {
        // An empty request is enough, since the operation reads nothing from it.
        var answer = Exchange("LoyaltySettings", new { });
        Assert.True((bool)answer["phone"]);
        Assert.Equal("DrabeTor", (string)answer["loyalty_name"]);
    }

    [Fact]
    public void CheckinBindsTheGuestAndAppliesTheDiscount()
    {
        var order = NewOrder(200, 150);
        var answer = Exchange("Checkin", new { orderId = order.Id, number = Boris });

        Assert.Equal("Boris", (string)answer["client"]["name"]);
        Assert.Equal(1000m, (decimal)answer["balance"]["bonus"]);
        // 200 + 150 = 350, less the 35 discount, leaves 315. 157.5 is half of that. The discount
        // is Gold's 10% of 350.
        Assert.Equal(157.5m, (decimal)answer["balance"]["max_to_apply"]);
        Assert.Equal(35m, (decimal)answer["discount"]);
        Assert.Equal(35m, DiscountSum(order));
        Assert.Equal(Boris, Data(order.Id).response.phone);
        // The guest also becomes a host client attached to the order, found by phone.
        Assert.Equal(Boris, Host.Clients.Single(c => order.Clients.Contains(c)).Phone);

        // An unknown phone gives an error answer, not an exception.
        var unknown = Exchange("Checkin", new { orderId = NewOrder(10, 20).Id, number = "+70000000000" });
        Assert.True((bool)unknown["error"]);
        Assert.Equal(Ui.ClientNotFoundShort, (string)unknown["error_message"]);
    }

    [Fact]
    public void LoyaltyStatusAsksTheServiceAgain()
    {
        var order = CheckedIn(Anna);
        var answer = Exchange("Status", new { orderId = order.Id });

        Assert.Equal(300m, (decimal)answer["balance"]["bonus"]);
        Assert.Equal(175m, (decimal)answer["balance"]["max_to_apply"]);
        // Two write-off requests after one check-in and one Status call. Status therefore goes
        // back to the service instead of answering from storage.
        Assert.Equal(2, Sent("write-off-request").Count);
    }

    [Fact]
    public void PaymentAppliesNoMoreThanTheServiceAllows()
    {
        var order = CheckedIn(Anna);

        // 200 is above the 175 allowed on a 350 order for Anna. The refusal names the limit, and
        // no payment is added.
        var refused = Exchange("Payment", new { orderId = order.Id, sum = 200 });
        Assert.True((bool)refused["error"]);
        Assert.Contains("175", (string)refused["error_message"]);
        Assert.Equal(0m, Sum(order, Main));

        Assert.False((bool)Exchange("Payment", new { orderId = order.Id, sum = 100 })["error"]);
        Assert.Equal(100m, Sum(order, Main));
        // The accepted sum is kept as the order's write-off in storage.
        Assert.Equal(100m, Data(order.Id).write);
    }

    [Fact]
    public void PaymentWithSmsNeedsTheRightCode()
    {
        var order = CheckedIn(Boris);
        Exchange("Sms", new { orderId = order.Id });
        var code = Service.Codes["79990000002"];

        // Picks a code certain to differ from the real one.
        var wrong = Exchange("Payment", new { orderId = order.Id, sum = 100, sms_code = code == "1111" ? "2222" : "1111" });
        Assert.Equal(Ui.WrongSmsCodeShort, (string)wrong["error_message"]);
        Assert.Equal(0m, Sum(order, Main));
        // Even with the right code, 200 exceeds the 157.5 limit. So the limit is checked
        // separately from the code.
        var tooMuch = Exchange("Payment", new { orderId = order.Id, sum = 200, sms_code = code });
        Assert.Equal(string.Format(Ui.MaxBonusesToPay, 157.5m), (string)tooMuch["error_message"]);
        Assert.Equal(0m, Sum(order, Main));

        Assert.False((bool)Exchange("Payment", new { orderId = order.Id, sum = 100, sms_code = code })["error"]);
        Assert.Equal(100m, Sum(order, Main));
        // A successful payment with a code marks the order as SMS-verified.
        Assert.True(Data(order.Id).sms_verified);
    }

    [Fact]
    public void KioskPaymentOfZeroTakesTheWriteOffBack()
    {
        // Kiosk mode is switched on before the check-in.
        Settings.Default.kiosk_mode = true;
        var order = CheckedIn(Anna);
        Exchange("Payment", new { orderId = order.Id, sum = 100 });

        // In kiosk mode, a payment of zero removes the earlier 100 instead of being refused.
        Assert.False((bool)Exchange("Payment", new { orderId = order.Id, sum = 0 })["error"]);
        Assert.Equal(0m, Sum(order, Main));
        Assert.Equal(0m, Data(order.Id).write);
    }

    [Fact]
    public void SmsSendsACodeToTheGuest()
    {
        var order = CheckedIn(Boris);
        Exchange("Sms", new { orderId = order.Id });
        Assert.Equal(4, Service.Codes["79990000002"].Length);
    }

    [Fact]
    public void CheckoutForgetsTheGuest()
    {
        var order = CheckedIn(Anna);
        Assert.False((bool)Exchange("Checkout", new { orderId = order.Id })["error"]);
        // After checkout the order has no storage record at all.
        Assert.Null(Data(order.Id));
    }
}
