/*
 * Acts as a payment processor for a discount payment type that a cashier cannot add by hand.
 * Paying does nothing, while every return and emergency-cancel path goes through
 * ReturnPaymentInternal. That method sends a cancel-purchase request for the order to the external
 * API and marks the order's stored data canceled once the request succeeds. Deleting the payment
 * removes the order's non-prepay payments of both tracked types. After a configured delay, a
 * background task then resets the discount and, unless an order edit screen is open, drops the
 * order's stored data. State is shared through static RalvoRio members and Settings.Default.
 */
using System;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;
using Resto.Front.Api.RalvoRio.Logger;
using Resto.Front.Api.RalvoRio.Properties;
using Resto.Front.Api.Data.Organization;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Data.Print;
using Resto.Front.Api.Data.Screens;

namespace Resto.Front.Api.RalvoRio
{
    /// <summary>
    /// Deriving from MarshalByRefObject lets the host call the processor through a proxy across
    /// application domain boundaries.
    /// </summary>
    public class DrabeTorDiscountProcessor : MarshalByRefObject, IPaymentProcessor, IDisposable
    {
        private static readonly PluginLogger _logger = new PluginLogger(nameof(DrabeTorDiscountProcessor));
        /// <summary>
        /// Key the host uses to identify this processor; PaymentSystemKey returns it unchanged.
        /// </summary>
        const string paymentSystemKey = "DrabeTorDiscount";
        private const string paymentSystemName = "DrabeTor Discount";

        /// <summary>
        /// Ids are read on each use: the processors are created before both payment types can be
        /// found. If Main or DiscountType is still null, Guid.Empty stands in its place.
        /// </summary>
        private List<Guid> paymentTypeIds => new List<Guid>()
        {
            RalvoRio.Main?.Id ?? Guid.Empty,
            RalvoRio.DiscountType?.Id ?? Guid.Empty,
        };

        public override object InitializeLifetimeService()
        {
            // A null lease means the remoting proxy to this object never expires while the plugin
            // is loaded.
            return null;
        }
        public string PaymentSystemKey => paymentSystemKey;

        public string PaymentSystemName => paymentSystemName;

        public void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            // Always throws, so the host refuses a manual selection of this payment type at the
            // cashier's station.
            throw new PaymentActionFailedException(Properties.Ui.CannotAddPaymentTypeManually, false);
        }

        public void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operations, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
        }

        /// <summary>
        /// Paying makes no external call; only the return paths contact the service.
        /// </summary>
        public void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pos, IUser cashier, IOperationService operations, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
        }

        public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pos, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            _logger.InfoOrder($"EmergencyCancelPayment on sum: {sum}", orderId, nameof(EmergencyCancelPayment));
            // The emergency cancel reuses the return path, so it sends the same cancel-purchase
            // request as an ordinary return.
            ReturnPayment(sum, orderId, paymentTypeId, transactionId, pos, cashier, printer, viewManager, context);
        }

        public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pos, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            _logger.InfoOrder($"ReturnPayment on sum: {sum}", orderId, nameof(ReturnPayment));
            ReturnPaymentInternal(orderId);
        }


        public void ReturnPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            _logger.InfoOrder($"ReturnPaymentSilently on sum: {sum}", orderId, nameof(ReturnPaymentSilently));
            ReturnPaymentInternal(orderId);
        }

        private void ReturnPaymentInternal(Guid? orderId)
        {
            // Both the order and its stored plugin data are looked up by the same order id.
            var order = PluginContext.Operations.GetOrderById(orderId.Value);
            var storage = RalvoRio.Storage.GetData(orderId.Value);

            // Guards against a second cancel: after one successful return, storage.canceled is
            // true and later returns or emergency cancels send nothing.
            if (storage == null || storage.canceled)
            {
                _logger.InfoOrder("Order is canceled or no data", orderId, nameof(ReturnPaymentInternal));
                return;
            }
            // A new client is built for each return, taking the token from settings and the proxy
            // from the shared RalvoRio.API instance.
            Api api = new Api();
            api.Token = Settings.Default.Token;
            api.Proxy = RalvoRio.API.Proxy;
            var cancelPurchase = new CancelPurchaseRequest();
            // The service identifies the purchase by the order's Guid in string form, so the same
            // order always maps to the same purchase.
            cancelPurchase.external_purchase_id = order.Id.ToString();
            var result = api.send(cancelPurchase, true);
            // Set, and saved, only when the service confirms the cancel, so a failed or refused
            // call leaves it false and a later return tries again.
            if (result?.success == true)
            {
                storage.canceled = true;
                RalvoRio.Storage.Save(order.Id);
            }
        }

        public void Dispose()
        {
        }

        public bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            // Returning false leaves preliminary payment editing to the host.
            return false;
        }

        public void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager)
        {
            _logger.InfoOrder($"ReturnPaymentWithoutOrder on sum: {sum}", orderId, nameof(ReturnPaymentWithoutOrder));
            // The attempt is logged before throwing, so unsupported returns without an order still
            // leave a trace.
            throw new NotSupportedException();
        }

        public void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
        }

        public void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            _logger.InfoOrder($"EmergencyCancelPaymentSilently on sum: {sum}", orderId, nameof(EmergencyCancelPaymentSilently));
            // The silent variant has no view manager, so null is passed; ReturnPayment does not
            // use it.
            ReturnPayment(sum, orderId, paymentTypeId, transactionId, pointOfSale, cashier, printer, null, context);
        }

        public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context)
        {
            // Always true, which matches PaySilently having nothing that could fail.
            return true;
        }

        public void OnPaymentDeleting(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer,	IViewManager viewManager, IPaymentDataContext context)
        {
            _logger.InfoOrder("On payment deleting", order, nameof(OnPaymentDeleting));

            var editSession = operationService.CreateEditSession();
            // Prepaid items are kept. The predicate reads paymentTypeIds once per payment, so each
            // check builds a fresh list of the two current ids.
            foreach (var payment in order.Payments.Where(a => paymentTypeIds.Contains(a.Type.Id) && !a.IsPrepay))
                editSession.DeletePaymentItem(payment, order);

            // Changes are submitted only when at least one payment was queued for deletion, so an
            // empty edit session is never submitted.
            if (editSession.HasChanges)
                operationService.SubmitChanges(editSession, operationService.AuthenticateByPin("PIN_PLACEHOLDER"));

            // The remaining work runs on the thread pool so this handler returns without waiting
            // out the delay. Nothing awaits the task, so its exceptions are caught and logged
            // inside it.
            System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    // Waits logout_timeout seconds before touching the discount; a setting of 0
                    // runs it immediately.
                    System.Threading.Thread.Sleep(System.TimeSpan.FromSeconds(Settings.Default.logout_timeout));
                    // Passing zeros to SetType for RalvoRio.Discount on this order clears the
                    // discount. A non-empty return string holds the error text.
                    string error = Helper.SetType(RalvoRio.Discount, order.Id, 0, 0, 0, operationService);
                    if (!string.IsNullOrEmpty(error))
                    {
                        _logger.ErrorOrder("Error removing discount: " + error, order, "OnPaymentDeleting");
                    }
                    // While an order edit screen is showing, the stored data is kept; on any other
                    // screen it is removed.
                    if (!(RalvoRio.screen is IOrderEditScreen))
                    {
                        _logger.InfoOrder("Unchecking guest, as payment type was removed", order, nameof(OnPaymentDeleting));
                        RalvoRio.Storage.RemoveData(order.Id);
                    }
                }
                catch (Exception ex)
                {
                    _logger.ErrorOrder("Error in OnPaymentDeleting", order, ex, nameof(OnPaymentDeleting));
                }
            });
        }
    }
}
