/*
 * Handles a payment type that cannot be added by hand, and acts mainly when that payment is
 * returned or deleted. ReturnPayment reads the data stored for the order in RalvoRio.Storage and
 * sends a cancel-purchase request through Api. It marks the stored data canceled only when the
 * service reports success. EmergencyCancelPayment routes to the same path. OnPaymentDeleting
 * deletes the order's non-prepay payments of the two tracked types in one edit session, schedules
 * a delayed removal of the stored data, and resets the order's discount. The remaining interface
 * members are empty or return fixed values.
 */
namespace Resto.Front.Api.RalvoRio
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using Resto.Front.Api.Attributes;
    using Resto.Front.Api.Attributes.JetBrains;
    using Resto.Front.Api.UI;
    using Resto.Front.Api.Data.Orders;
    using Resto.Front.Api.Data.Organization;
    using Resto.Front.Api.Data.Payments;
    using Resto.Front.Api.Data.Print;
    using Resto.Front.Api.Data.Security;
    using Resto.Front.Api.Editors;
    using Resto.Front.Api.Exceptions;
    using System.Threading;

    [UsedImplicitly]
    public class DrabeTorDiscountProcessor : MarshalByRefObject, IPaymentProcessor
    {
        /// <summary>
        /// Returning null gives this remoting object an unlimited lease, so the host's proxy across
        /// the application-domain boundary does not expire while the plugin is loaded.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        private const string paymentSystemKey = "DrabeTorDiscount";
        private const string paymentSystemName = "DrabeTor Discount";
        /// <summary>
        /// Built once per instance from RalvoRio.Main and RalvoRio.DiscountType, so later changes
        /// to them are not seen; a null type becomes Guid.Empty. OnPaymentDeleting uses this list
        /// to choose which payments to delete.
        /// </summary>
        private List<Guid> paymentTypeIds = new List<Guid> { RalvoRio.Main?.Id ?? Guid.Empty, RalvoRio.DiscountType?.Id ?? Guid.Empty };

        public string PaymentSystemKey => paymentSystemKey;

        public string PaymentSystemName => paymentSystemName;

        /// <summary>
        /// Вызывается при нажатии на тип оплаты DrabeTor Discount в меню добавления чека вручную
        /// </summary>
        /// <param name="orderId"></param>
        /// <param name="paymentTypeId"></param>
        /// <param name="cashier"></param>
        /// <param name="printer"></param>
        /// <param name="viewManager"></param>
        /// <param name="context"></param>
        public void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            // Throwing here stops the payment from being added through the manual add-payment
            // menu.
            throw new PaymentActionFailedException("Тип оплаты нельзя добавить вручную", false);
        }

        public void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operations, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {

        }

        public void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pos, IUser cashier, IOperationService operations, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context) 
        { 
        
        }

        /// <summary>
        /// An emergency cancel sends the same cancel request as an ordinary return.
        /// </summary>
        public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pos, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
            => ReturnPayment(sum, orderId, paymentTypeId, transactionId, pos, cashier, printer, viewManager, context);


        /// <summary>
        /// Вызывается при удалении оплаты из заказа в официантке
        /// </summary>
        /// <param name="sum"></param>
        /// <param name="orderId"></param>
        /// <param name="paymentTypeId"></param>
        /// <param name="transactionId"></param>
        /// <param name="pos"></param>
        /// <param name="cashier"></param>
        /// <param name="printer"></param>
        /// <param name="viewManager"></param>
        /// <param name="context"></param>
        public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pos, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            // orderId.Value throws InvalidOperationException when no order id is given, and the
            // order is fetched before the stored-data check.
            var order = PluginContext.Operations.GetOrderById(orderId.Value);
            var stored = RalvoRio.Storage.GetData(orderId.Value);
            // The canceled flag makes a repeated return a no-op once the service has confirmed
            // the cancel; a failed or refused one is sent again by a later return.
            if (stored == null || stored.canceled)
            {
                return;
            }
            PluginContext.Log.Info("On Order deleted " + order.Id.ToString());
            // The token comes from user settings and the proxy from the shared RalvoRio.API
            // instance, so both must be set before a return happens.
            var api = new Api();
            api.Token = Properties.Settings.Default.Token;
            api.Proxy = RalvoRio.API.Proxy;
            var cancel = new CancelPurchaseRequest();
            // The service identifies the purchase by the order's Guid in string form.
            cancel.external_purchase_id = order.Id.ToString();
            // The null-conditional treats a missing response the same as a failed one, so canceled
            // stays false.
            if (api.send(cancel, true)?.success == true)
            {
                stored.canceled = true;
                // The flag is set on the in-memory object, and storage is then saved for this
                // order.
                RalvoRio.Storage.Save(order.Id, true);
            }
        }

        public void Dispose() { }

        public bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            return false;
        }

        public void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager)
        {
        }

        public void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
        }

        public void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
        }

        /// <summary>
        /// Always reports that silent payment is possible, even though PaySilently does nothing.
        /// </summary>
        public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context)
        { 
            return true;
        }

        public void ReturnPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context) 
        {
        }

        public void OnPaymentDeleting(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            // All deletions go into one session so they are submitted together.
            IEditSession session = operationService.CreateEditSession();
            //Помечаем все дочерние чеки с указанными ID как удалённые
            foreach (var childItem in order.Payments.Where(a => paymentTypeIds.Contains(a.Type.Id) && !a.IsPrepay))
            {
                session.DeletePaymentItem(childItem, order);
            }
            //Сохраняем изменения в чек
            if (session.HasChanges)
            {
                // Submits only when at least one item was removed, using credentials obtained by
                // PIN.
                operationService.SubmitChanges(session, operationService.AuthenticateByPin("<PIN>"));
            }
            // Runs in the background after this method returns, so the discount reset below does
            // not wait for it.
            Task.Run(new Action(() =>
            {
                // For example, a logout_timeout of 30 waits 30 seconds before the screen is
                // checked.
                Thread.Sleep(TimeSpan.FromSeconds((double)Properties.Settings.Default.logout_timeout));
                // If the order edit screen is showing when the wait ends, the stored data is kept.
                if(!(RalvoRio.screen is Resto.Front.Api.Data.Screens.IOrderEditScreen))
                {
                    PluginContext.Log.Info("Расчекин гостя, так как удаляется тип оплаты");
                    RalvoRio.Storage.RemoveData(order.Id);
                }
                
            }));
            // Sets the discount values to zero for this order right away, using the same operation
            // service.
            Helper.SetType(RalvoRio.Discount, order.Id, 0, 0, 0, operationService);
        }
    }
}
