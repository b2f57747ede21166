using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Xml.Linq;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.DataTransferObjects;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.RalvoRio.Logger;
using Resto.Front.Api.RalvoRio.Models;
using Resto.Front.Api.RalvoRio.Properties;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.RalvoRio;

/// <summary>
/// Steps shared by the plug-in's handlers: finding the buyer, building the service's requests
/// from an order, and setting the plug-in's payment and discount on an order.
/// </summary>
public static class Helper
{
    private static readonly PluginLogger _logger = new PluginLogger(nameof(Helper));
    private const string Pin = "<PIN>";

    /// <summary>Purchase registration and payment hold it, so they never overlap.</summary>
    public static readonly object lock_object = new object();

    /// <summary>
    /// Finds the buyer by phone or card. An empty identifier is asked for through the view manager
    /// when one is given. An unknown buyer is registered when register is set and a view manager
    /// is given; otherwise null comes back.
    /// </summary>
    public static BuyerInfoResponse GetCardExec(IViewManager viewManager, Guid? orderId, IPaymentDataContext context, string cashier, ref string identifier, bool register = true)
    {
        if (string.IsNullOrEmpty(identifier) && viewManager != null)
        {
            var result = Settings.Default.manual_input_identificator
                ? viewManager.ShowExtendedInputDialog(Ui.DrabeTor, Ui.EnterPhoneOrSwipeCard, new ExtendedInputDialogSettings
                {
                    EnablePhone = true,
                    EnableCardSlider = true,
                    EnableBarcode = true,
                    TabTitleBarcode = Ui.EnterCardOrCode,
                    TabTitlePhone = Ui.EnterPhoneNumber
                })
                : viewManager.ShowInputDialog(Ui.ReadCardNumber, InputDialogTypes.Card);
            _logger.InfoOrder("ResultData is " + Newtonsoft.Json.JsonConvert.SerializeObject(result), orderId, nameof(GetCardExec));
            identifier = (result as CardInputDialogResult)?.Track2 ??
                         (result as BarcodeInputDialogResult)?.Barcode ??
                         (result as PhoneInputDialogResult)?.PhoneNumber ??
                         (result as StringInputDialogResult)?.Result;
        }

        if (string.IsNullOrEmpty(identifier))
        {
            return null;
        }

        _logger.InfoOrder("Buyer " + CardUtils.MaskCardTrack(identifier) + ", cashier " + cashier, orderId, nameof(GetCardExec));
        var info = RalvoRio.API.BuyerInfo(identifier);
        if (info == null && register && viewManager != null)
        {
            info = Register(viewManager, cashier, identifier);
        }
        return info;
    }

    /// <summary>Kept apart from GetCardExec, so that only a registration needs the WPF window.</summary>
    private static BuyerInfoResponse Register(IViewManager viewManager, string cashier, string phone)
    {
        BuyerRegisterRequest request = null;
        Application.Current.Dispatcher.Invoke(() =>
        {
            var window = new RegisterWindow(new BuyerInfoResponse { phone = phone }, RalvoRio.API.BuyerGroups(), cashier, viewManager, true);
            window.ShowDialog();
            if (window.Actions == Actions.Save)
            {
                request = window.RegData;
            }
        });
        if (request == null)
        {
            throw new PaymentActionFailedException(Ui.RegistrationCancelled);
        }

        VerifySms(Ui.ConfirmRegistrationSms, viewManager, phone, true);
        var response = RalvoRio.API.send(request, false);
        if (!response.success)
        {
            throw new PaymentActionFailedException(response.error_description ?? Ui.FailedToSendRequest);
        }
        return RalvoRio.API.BuyerInfo(phone);
    }

    /// <summary>
    /// Sends the guest an SMS code and asks for it; a wrong code fails the action. registration
    /// asks the service for a registration code instead of a write-off code.
    /// </summary>
    public static void VerifySms(string title, IViewManager viewManager, string phone, bool registration = false)
    {
        RalvoRio.API.SendConfirmationCode(phone, registration);
        var code = viewManager.ShowKeyboard(title, "", false);
        if (!RalvoRio.API.VerifyConfirmationCode(phone, code))
        {
            throw new PaymentActionFailedException(Ui.WrongSmsCode);
        }
    }

    public static WriteOffRequestRequest PrepareWriteOffRequest(IOrder order, BuyerInfoResponse info, WriteOffRequestResponse write_off, StorageItem data, string legal_name = null, string promocode = null)
    {
        var discount = order.AppliedDiscounts.FirstOrDefault(a => a.Discount.DiscountType.Id == RalvoRio.Discount?.Id);
        return new WriteOffRequestRequest
        {
            phone = info?.phone,
            card_number = info?.card_number,
            external_purchase_id = order.Id.ToString(),
            legal_name = legal_name ?? data?.legal_name,
            sale_channel = data?.sale_channel,
            promocode = promocode ?? data?.promocode,
            items = GetCheque(order, legal_name ?? data?.legal_name, discount)
        };
    }

    /// <summary>The order's cheque lines, as OperationDriver reads them.</summary>
    public static ChequeItem[] GetCheque(IOrder order, string legal_name, IDiscountItem discount)
    {
        _logger.InfoOrder($"Cheque for legal name {legal_name ?? "-"}, plug-in discount {discount?.DiscountSum ?? 0}", order, nameof(GetCheque));
        return OperationDriver.GetCheque(order);
    }

    /// <summary>
    /// Sets the order's payment of this type to sum, kept within min and max, which become the
    /// payment's bounds. The order is left untouched when it already holds that sum. Returns the
    /// error text of the last of the tries, or null.
    /// </summary>
    public static string SetType(IPaymentType type, Guid orderId, decimal sum, decimal min, decimal max, IOperationService operations, int tries = 1)
    {
        if (type == null)
        {
            return null;
        }
        sum = Math.Min(Math.Max(sum, min), max);
        return Retry(tries, orderId, () =>
        {
            var payments = PluginContext.Operations.GetOrderById(orderId).Payments.Where(p => p.Type.Id == type.Id && !p.IsPrepay).ToList();
            if (payments.Count == (sum > 0 ? 1 : 0) && payments.All(p => p.Sum == sum))
            {
                return null;
            }
            var credentials = operations.AuthenticateByPin(Pin);
            foreach (var payment in payments)
            {
                operations.DeletePaymentItem(payment, PluginContext.Operations.GetOrderById(orderId), credentials);
            }
            if (sum > 0)
            {
                operations.AddPaymentItem(sum, min, max, type, PluginContext.Operations.GetOrderById(orderId), credentials);
            }
            return null;
        });
    }

    /// <summary>Sets the plug-in's discount on the order through RalvoRio.SetDiscount.</summary>
    public static string SetType(IDiscountType type, Guid orderId, decimal sum, decimal min, decimal max, IOperationService operations, int tries = 1)
    {
        if (type == null)
        {
            return null;
        }
        sum = Math.Min(Math.Max(sum, min), max);
        return Retry(tries, orderId, () => RalvoRio.SetDiscount(sum, PluginContext.Operations.GetOrderById(orderId), operations));
    }

    private static string Retry(int tries, Guid orderId, Func<string> action)
    {
        string error = null;
        for (var i = 0; i < Math.Max(tries, 1); i++)
        {
            if (i > 0)
            {
                Thread.Sleep(200);
            }
            try
            {
                error = action();
            }
            catch (Exception e)
            {
                error = e.Message;
            }
            if (string.IsNullOrEmpty(error))
            {
                return error;
            }
            _logger.ErrorOrder($"Try {i + 1} of {tries}: {error}", orderId, nameof(SetType));
        }
        return error;
    }

    /// <summary>Binds the host's client with the buyer's phone to the order, creating it when new.</summary>
    public static void AddClient(Guid orderId, StorageItem data, BuyerInfoResponse info, IOperationService operations)
    {
        if (string.IsNullOrEmpty(info?.phone))
        {
            return;
        }
        try
        {
            var os = operations ?? PluginContext.Operations;
            var credentials = os.AuthenticateByPin(Pin);
            var client = os.TryGetClientByPhone(info.phone, credentials) ??
                         os.CreateClient(Guid.NewGuid(), string.IsNullOrWhiteSpace(info.name) ? Ui.Guest : info.name,
                             new List<PhoneDto> { new PhoneDto { IsMain = true, PhoneValue = info.phone } }, null, DateTime.Now, credentials);
            os.AddClientToOrder(os.GetOrderById(orderId), client, credentials);
            data.client = client.Id;
        }
        catch (Exception e)
        {
            _logger.ErrorOrder("Error adding client to order", orderId, e, nameof(AddClient));
        }
    }

    public static void RemoveClientFromOrder(Guid orderId, StorageItem data, IClient client, IOperationService operations)
    {
        if (client == null)
        {
            return;
        }
        try
        {
            var os = operations ?? PluginContext.Operations;
            os.RemoveOrderClient(os.GetOrderById(orderId), client, os.AuthenticateByPin(Pin));
            if (data != null)
            {
                data.client = Guid.Empty;
            }
        }
        catch (Exception e)
        {
            _logger.ErrorOrder("Error removing client from order", orderId, e, nameof(RemoveClientFromOrder));
        }
    }

    /// <summary>
    /// The service's cheque text as a printable doc, where &lt;BREAK&gt; breaks a line.
    /// </summary>
    public static XElement GetDoc(string text) => GetDoc((text ?? "").Replace("<BREAK>", "\n").Split('\r', '\n'));

    /// <summary>
    /// One left line per non-blank line (CRLF text gives empty entries, dropped here). A
    /// &lt;QRCODE ...&gt; tag becomes a qrcode before the rest of its line, and the tag is removed:
    /// "Bonus 50 &lt;QRCODE abc&gt;" gives qrcode "abc", then left "Bonus 50". Only the first tag
    /// of a line is matched.
    /// </summary>
    public static XElement GetDoc(IEnumerable<string> lines)
    {
        var doc = new XElement("doc");
        var regex = new Regex("<QRCODE (.*?)>");
        foreach (var line in lines)
        {
            var s = line;
            var match = regex.Match(s);
            if (match.Success)
            {
                doc.Add(new XElement("qrcode", match.Groups[1].Value));
                s = s.Replace(match.Value, "");
            }
            if (!string.IsNullOrWhiteSpace(s))
            {
                doc.Add(new XElement("left", s));
            }
        }
        return doc;
    }
}
