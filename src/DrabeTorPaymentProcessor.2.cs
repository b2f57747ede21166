/*
 * Pays an order with loyalty bonuses from an external service through the Resto front
 * payment-processor interface. CollectData looks up the guest and stores the buyer response as a
 * StorageItem keyed by order id in RalvoRio.Storage. OnPaymentAdded reads that item, sends a
 * write-off request, shows UserWindow on the UI thread, and sets payment and discount sums based
 * on the cashier's choice. Pay turns the order's cheque into a PurchaseRequest, sends it and
 * prints any returned slip text. The return and cancel methods send one cancel per stored item.
 * CollectData, OnPaymentAdded and Pay save the storage item in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Resto.Front.Api;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.RalvoRio.Properties;
using Resto.Front.Api.UI;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Data.Organization;
using System.ComponentModel;
using System.Collections.ObjectModel;
using Newtonsoft.Json;
using System.Xml.Linq;
using System.Text.RegularExpressions;

namespace Resto.Front.Api.RalvoRio
{
    /// <summary>
    /// Holds no per-order fields; all order state is read from and written to RalvoRio.Storage by
    /// order id, so each method re-reads it on entry.
    /// </summary>
    public class DrabeTorPaymentProcessor : IPaymentProcessor
    {
        public string PaymentSystemKey => "DrabeTorPayment";
        /// <summary>
        /// Also used as the source title of every notification message this class raises.
        /// </summary>
        public string PaymentSystemName => "DrabeTor Payment";

        /// <summary>
        /// Silent payment is allowed only when the stored buyer info does not require an
        /// SMS-confirmed write-off. A missing flag counts as false; a missing guest allows nothing.
        /// </summary>
        public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context)
        {
            // A null orderId makes Value throw InvalidOperationException instead of returning
            // false.
            var data = RalvoRio.Storage.GetData(orderId.Value);
            if (data == null || data.response == null)
            {
                return false;
            }
            if (data.response.write_off_confirmation_required.GetValueOrDefault())
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Runs the guest lookup only when no buyer response is stored yet; if a response already
        /// exists, nothing is asked and only the save in finally runs.
        /// </summary>
        public void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
			PluginContext.Log.Info($"CollectData for order {orderId}");
            // The cashier name is written onto the shared RalvoRio.API before the lookup,
            // replacing any name set by an earlier call.
            RalvoRio.API.CashierName = cashier.Name;
            try
            {
                var data = RalvoRio.Storage.GetData(orderId);
                if (data == null || data.response == null)
                {
                    // When HidePluginOnPrecheque is on, an order already in Bill (pre-cheque)
                    // status is refused before any card prompt, with a message saying a guest
                    // cannot be bound.
                    if (Properties.Settings.Default.HidePluginOnPrecheque)
                    {
                        var order_pre = PluginContext.Operations.GetOrderById(orderId);
                        if (order_pre.Status == OrderStatus.Bill)
                        {
                            throw new PaymentActionFailedException("Заказ в статусе пречека, невозможно привязать гостя");
                        }
                    }

                    var order = PluginContext.Operations.GetOrderById(orderId);
                    string identifier = null;
                    // GetCardExec fills identifier through ref; it is stored with the item so
                    // OnPaymentAdded can later re-read buyer info by it.
                    BuyerInfoResponse result = Helper.GetCardExec(viewManager, orderId, context, cashier.Name, ref identifier);
					// Unless loyalty_without_client is on, a null result or one with neither card
					// number nor phone fails the collection; with it on, a null response can be
					// stored, and the next CollectData call repeats the lookup.
					if (!Properties.Settings.Default.loyalty_without_client)
					{
						if (result == null || (String.IsNullOrEmpty(result.card_number) && String.IsNullOrEmpty(result.phone))) {
							throw new PaymentActionFailedException("Не найден клиент");
						}
					}
                    // An existing item whose response was null only gets the new response; its
                    // identifier and other fields keep their earlier values.
                    if (data == null)
                    {
                        data = new StorageItem { orderId = orderId, response = result, identifier = identifier };
                        RalvoRio.Storage.AddData(data);
                    }
                    else
                    {
                        data.response = result;
                    }
                }
            }
            catch (PaymentActionFailedException ex)
            {
                // On a payment failure the item is removed, so the next attempt starts with a
                // fresh lookup; the finally block then persists that removal.
                RalvoRio.Storage.RemoveData(orderId);

                PluginContext.Log.Error(ex.ToString());
                throw;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
                // Any other error is logged and rewrapped as a payment failure, but the stored
                // item is kept.
                throw new PaymentActionFailedException(ex.Message);
            }
            finally
            {
                RalvoRio.Storage.Save(orderId, true);
            }
        }

        /// <summary>
        /// Emergency cancel performs the same cancel-purchase request as a normal return;
        /// ReturnPayment does not use the view manager, so the silent variant passing null behaves
        /// the same.
        /// </summary>
        public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            ReturnPayment(sum, orderId, paymentTypeId, transactionId, pointOfSale, cashier, printer, viewManager, context);
        }

        public void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            ReturnPayment(sum, orderId, paymentTypeId, transactionId, pointOfSale, cashier, printer, null, context);
        }

        /// <summary>
        /// Returns quietly when nothing is stored for the order; the finally block still saves and
        /// calls ToggleUserPoints with a null item.
        /// </summary>
        public void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operations, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            StorageItem data = null;
			try
			{
                PluginContext.Log.Info($"On payment added {order.Id}");
                data = RalvoRio.Storage.GetData(order.Id);
				if (data == null)
				{
                    PluginContext.Log.Info($"StorageData is null for order {order.Id}");
                    return;
                }
                Helper.AddClient(order.Id, data, data.response, operations);
                var payInfo = data.response;
				bool flag = false;
                // The request is built once from the stored response and the previous write-off
                // result, which is null on a first pass; every loop pass resends this same object.
                WriteOffRequestRequest request = Helper.PrepareWriteOffRequest(order, data.response, data.write_off);
				// The loop repeats only after the Change action sets flag, so the write-off is
				// requested again after the guest's data is updated.
				do
				{
					flag = false;
                    // The as cast yields null for any other response type; a null or unsuccessful
                    // response zeroes this payment and leaves the loop without an exception.
                    WriteOffRequestResponse response = RalvoRio.API.send(request, true) as WriteOffRequestResponse;
                    // The write-off result is stored even when it is null or failed.
                    data.write_off = response;
					if (response != null && response.success)
					{
                        data.discount = response.total_discount_drabetor;
                        string error_message = null;
                        bool error = false;
						// Exceptions thrown inside the dialog code are caught here and recorded in
						// error and error_message, then rethrown on the calling thread after
						// Invoke returns.
						Application.Current.Dispatcher.Invoke(() => {
                            try
                            {
								UserWindow userWindow = null;
								// payInfo and response go in by ref so the window can replace
								// them; the window's response property is read back after it
								// closes.
								userWindow = new UserWindow(ref payInfo, ref response, order.ResultSum, RalvoRio.API, cashier.Name, order, viewManager, false);
                                userWindow.ShowDialog();
                                PluginContext.Log.Info($"Action is {userWindow.Actions}");
                                response = userWindow?.response ?? response;
								data.promocode = userWindow?.Promocode ?? data.promocode;
                                // Change optionally runs an SMS check, sends the window's edited
                                // data and, on success, re-reads buyer info by the stored
                                // identifier; flag is set either way, so the write-off is sent
                                // again.
                                if (userWindow.Actions == Actions.Change)
                                {
                                    if (payInfo.registration_confirmation_required)
                                    {
                                        Helper.VerifySms("Для подтверждения введите код из смс", viewManager, payInfo.phone);
                                    }
                                    if (RalvoRio.API.send(userWindow.Data, false).success)
                                    {
                                        payInfo = RalvoRio.API.BuyerInfo(data.identifier);
                                    }
                                    flag = true;
                                }
                                if (userWindow.Actions == Actions.Continue)
                                {
                                    // On Continue the loyalty discount gets the full
                                    // total_discount_drabetor and this payment is set to 0. The
                                    // payment is then cancelled, so only the discount stays on the
                                    // order.
                                    Helper.SetType(RalvoRio.Discount, order.Id, response.total_discount_drabetor, response.total_discount_drabetor, response.total_discount_drabetor, operations);
                                    Helper.SetType(paymentItem.Type, order.Id, 0, 0, 0, operations);
                                    throw new PaymentActionCancelledException();
                                }
                                if (userWindow.Actions == Actions.Clear)
                                {
                                    // The local data still refers to the removed item, so the
                                    // outer finally passes it to ToggleUserPoints.
                                    RalvoRio.Storage.RemoveData(order.Id);
                                    flag = false;
                                    PluginContext.Operations.AddNotificationMessage("Привязка клиента сброшена. Выберите тип оплаты еще раз", PaymentSystemName, TimeSpan.FromSeconds(5));
                                    throw new PaymentActionFailedException("Привязка клиента сброшена. Выберите тип оплаты еще раз");
                                }

                                // Accrue shows the masked phone, balance and name, then ends like
                                // Continue; for example, a total_discount_drabetor of 150 sets the
                                // discount to 150 and this payment to 0 before cancelling.
                                if (userWindow.Actions == Actions.Accrue)
                                {
                                    if (payInfo != null)
                                    {
                                        PluginContext.Operations.AddNotificationMessage($"При оплате на карту {CardUtils.MaskCardTrack(payInfo.phone)} " +
                                            $"будут начислены бонусы. Баланс: {payInfo.balance}, Имя держателя карты: {payInfo.name}", PaymentSystemName, TimeSpan.FromSeconds(5));
                                    }
                                    Helper.SetType(RalvoRio.Discount, order.Id, response.total_discount_drabetor, response.total_discount_drabetor, response.total_discount_drabetor, operations);
                                    Helper.SetType(paymentItem.Type, order.Id, 0, 0, 0, operations);
                                    flag = false;
                                    throw new PaymentActionCancelledException();
                                }

                                // WriteOff zeroes every payment listed on the order, then gives
                                // this payment the available write-off amount and sets the
                                // discount. For example, with write_off_available 300 and
                                // total_discount_drabetor 50, the payment becomes 300 with a
                                // second argument of 0, and the discount becomes 50.
                                if (userWindow.Actions == Actions.WriteOff)
                                {
                                    data.write = response.write_off_available;
                                    data.discount = response.total_discount_drabetor;

                                    foreach (var anotherPayment in order.Payments)
                                    {
                                        Helper.SetType(anotherPayment.Type, order.Id, 0, 0, 0, operations);
                                    }

                                    Helper.SetType(paymentItem.Type, order.Id, response.write_off_available, 0, response.write_off_available, operations);
                                    Helper.SetType(RalvoRio.Discount, order.Id, response.total_discount_drabetor, response.total_discount_drabetor, response.total_discount_drabetor, operations);

                                    PluginContext.Log.InfoFormat("Balance: {0}. Write off available: {1}", response.balance, response.write_off_available);
                                    // The notification lists the balance, the amount available to
                                    // write off and the card-payment amount, and stays for the
                                    // NotifyTime setting in seconds.
                                    PluginContext.Operations.AddNotificationMessage(string.Format("Баланс: {0}. Доступно для списания: {1} с карты  {2}", response.balance, response.write_off_available, response.card_payment_available), PaymentSystemName,
                                        TimeSpan.FromSeconds(Properties.Settings.Default.NotifyTime));

									flag = false;
								}
							}
							catch (PaymentActionCancelledException)
							{
                                error = true;
                            }
							catch (PaymentActionFailedException ex)
							{
                                error = true;
                                error_message = ex.Message;
							}
						});

                        // A recorded cancel with no message becomes a cancellation; a recorded
                        // failure keeps its message. The outer handlers then zero this payment and
                        // rethrow.
                        if (error)
                        {
                            if (error_message == null)
                            {
                                throw new PaymentActionCancelledException();
                            }
                            throw new PaymentActionFailedException(error_message);
                        }
                    }
					else
					{
                        Helper.SetType(paymentItem.Type, order.Id, 0, 0, 0, operations);
                        break;
					}
				}
				while (flag);
                // payInfo may have been refreshed by Change, and it is stored back so Pay uses the
                // latest buyer data; a null value never overwrites the stored response.
                if (payInfo != null)
                {
                    data.response = payInfo;
                }
            }
            catch (PaymentActionCancelledException)
            {
                // Continue and Accrue reach this point after setting the discount, so only this
                // payment is zeroed again and the discount stays.
                PluginContext.Log.Info("PaymentActionCancelledException set type sum = 0");
                Helper.SetType(paymentItem.Type, order.Id, 0, 0, 0, operations);
                throw;
            }
            catch (PaymentActionFailedException)
            {
                // A failure, such as the one Clear raises, reaches the caller the same way.
                Helper.SetType(paymentItem.Type, order.Id, 0, 0, 0, operations);
                throw;
            }
            catch (Exception ex)
			{
				// Any other error is logged at info level, the payment is zeroed, and the method
				// returns normally without rethrowing.
				PluginContext.Log.Info(ex.ToString());
                Helper.SetType(paymentItem.Type, order.Id, 0, 0, 0, operations);
            }
            finally
			{
                // Runs on every path, including the early return and the Clear action.
                RalvoRio.Storage.Save(order.Id, true);
				RalvoRio.ToggleUserPoints(data);
            }
        }

        /// <summary>
        /// Deleting this payment leaves the stored item and the service untouched.
        /// </summary>
        public void OnPaymentDeleting(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager,
            IPaymentDataContext context)
        {

        }

        /// <summary>
        /// Always returns false without side effects.
        /// </summary>
        public bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            return false;
        }

        public void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            try
            {
                // Helper.lock_object allows only one Pay body to run at a time through this lock.
                lock (Helper.lock_object)
                {
                    PluginContext.Log.InfoFormat($"Pay {sum}");
                    PluginContext.Log.InfoFormat($"DrabeTor sum = '{sum}' Order Sum = {order.ResultSum}");
                    string legal = RalvoRio.GetLegalName(pointOfSale);
                    // Only the first applied discount whose type id matches RalvoRio.Discount is
                    // passed on to the cheque builder.
                    var discount = order.AppliedDiscounts.FirstOrDefault(a => a.Discount.DiscountType.Id == RalvoRio.Discount?.Id);
                    StorageItem data = RalvoRio.Storage.GetData(order.Id);
                    var cheque = Helper.GetCheque(order, legal, discount);
                    BuyerInfoResponse payInfo = data?.response;
                    // A stored item without a guest (loyalty_without_client) has no one to write
                    // bonuses off from.
                    if (payInfo == null)
                    {
                        throw new PaymentActionFailedException("Не найден клиент");
                    }
                    Collection<PurchaseRequestItem> items = new BindingList<PurchaseRequestItem>();
                    foreach (var item in cheque)
                    {
                        // Every item is sent with cost 0.
                        PurchaseRequestItem purchaseRequestItem = new PurchaseRequestItem()
                        {
                            amount = item.amount,
                            cost = 0,
                            quantity = item.quantity,
                            discount = item.discount
                        };
                        purchaseRequestItem.type = item.isService ? "service" : "other";
                        purchaseRequestItem.name = item.product;
                        purchaseRequestItem.groups = item.groups;
                        purchaseRequestItem.tags = item.tags?.ToList();
                        purchaseRequestItem.external_item_id = item.external_item_id;
                        // A negative discount (a markup) is folded into the amount. For example,
                        // amount 100 with discount -20 is sent as amount 120 with discount 0.
                        if (purchaseRequestItem.discount < 0)
                        {
                            purchaseRequestItem.amount -= purchaseRequestItem.discount;
                            purchaseRequestItem.discount = 0;
                        }
                        items.Add(purchaseRequestItem);
                    }
                    // An SMS code is requested only when the flag is present and true; a missing
                    // flag skips the check.
                    if (payInfo.write_off_confirmation_required.HasValue)
                    {
                        if (payInfo.write_off_confirmation_required.Value)
                        {
                            Helper.VerifySms($"Будет списано {sum} бонусов, для подтверждения введите код из смс", viewManager, payInfo.phone, false);
                        }
                    }
                    PurchaseRequest purchaseRequest = new PurchaseRequest();
                    purchaseRequest.cashier_name = order.Cashier?.Name;
                    purchaseRequest.persons = order.EstimatedGuestsCount;
					// waiters_names stays unset when the order has no waiter.
					if (order.Waiter != null)
					{
                        purchaseRequest.waiters_names = new Collection<string>();
                        purchaseRequest.waiters_names.Add(order.Waiter?.Name);
					}
                    purchaseRequest.external_purchase_id = order.Id.ToString();
                    // The setting picks in_institution, or delivery for delivery orders; a sale
                    // channel stored on the item overrides this even when the setting is off.
                    if (Properties.Settings.Default.use_sale_channel)
                    {
                        purchaseRequest.sale_channel = "in_institution";
                        if (order is IDeliveryOrder)
                        {
                            purchaseRequest.sale_channel = "delivery";
                        }
                    }
                    if (!String.IsNullOrEmpty(data.sale_channel))
                    {
                        purchaseRequest.sale_channel = data.sale_channel;
                    }
                    purchaseRequest.phone = payInfo.phone;
                    // The bonus write-off equals the payment sum being paid, while payment carries
                    // the order's processed payments sum and card_payment_amount is always 0.
                    purchaseRequest.write_off_bonus = sum;
                    purchaseRequest.payment = order.ProcessedPaymentsSum;
                    purchaseRequest.items = items;
                    // The first table's number is used, or null when the order has no tables.
                    purchaseRequest.table = order.Tables.FirstOrDefault()?.Number.ToString();
                    purchaseRequest.card_payment_amount = 0;
                    purchaseRequest.promocode = payInfo.promocode;
                    PluginContext.Log.InfoFormat($"Cashier name: {cashier?.Name}. Phone number: {payInfo.phone}. Sum: {sum}");
                    // This replaces the order cashier set above with the paying cashier, so a null
                    // cashier sends a null name even if the order has a cashier.
                    purchaseRequest.cashier_name = cashier?.Name;
                    // Any reply that is not a PurchaseResponse, including null, fails the payment;
                    // on success the item is marked processed and keeps the purchase result.
                    if (RalvoRio.API.send(purchaseRequest, true) is PurchaseResponse result)
                    {
                        data.processed = true;
                        PluginContext.Operations.AddNotificationMessage(string.Format($"Списано: {result.total_write_off_bonus}, Начислено {result.total_write_on_bonus}. Баланс: {result.balance}"), PaymentSystemName,
                            TimeSpan.FromSeconds(Properties.Settings.Default.NotifyTime));
                        PluginContext.Log.InfoFormat($"Списано: {result.total_write_off_bonus}, Начислено {result.total_write_on_bonus}. Баланс: {result.balance}");
						PluginContext.Log.Info(result.print_on_check);
						data.purchase = result;
                        // Each line of print_on_check is split on CR and LF, so a CRLF pair yields
                        // an empty line that the whitespace check drops. The first <QRCODE text>
                        // tag on a line becomes a qrcode element holding the captured text. The
                        // rest of the line becomes a left element, so "Thanks <QRCODE abc>" gives
                        // qrcode "abc" and left "Thanks ".
                        if (!String.IsNullOrWhiteSpace(result.print_on_check))
                        {
                            try
                            {
								Regex regex = new Regex(@"<QRCODE (.*?)>");

								Data.Cheques.ReceiptSlip slip = new Data.Cheques.ReceiptSlip();
                                slip.Doc = new XElement("doc");
                                foreach(var str in result.print_on_check.Split(new[] { '\r', '\n' })) {
                                    string mStr = str;
                                    var match = regex.Match(mStr);
                                    if (match.Success) {
                                        string qr_str = match.Groups[1].Value;
                                        slip.Doc.Add(new XElement("qrcode", qr_str));
                                        mStr = mStr.Replace(match.Groups[0].Value, "");
                                    }
                                    if (!String.IsNullOrWhiteSpace(mStr)) {
                                        slip.Doc.Add(new XElement("left", mStr));
                                    }
                                }
                                printer.Print(slip);
                            }
                            catch (Exception)
							{
                            }
                        }
                    }
                    else
                    {
                        throw new PaymentActionFailedException("Ошибка оплаты бонусами DrabeTor");
                    }
                }
            }
            catch (PaymentActionFailedException)
            {
                throw;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
                throw new PaymentActionFailedException(ex.Message);
            }
            finally
            {
                // The save runs after the lock is released, on success and failure alike, so
                // processed and purchase are persisted.
                RalvoRio.Storage.Save(order.Id, true);
            }
        }

        public void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            // Runs the same purchase with the plugin's operation service and no view manager,
            // which is also what any SMS confirmation then receives.
            Pay(sum, order, paymentItem, transactionId, pointOfSale, cashier, PluginContext.Operations, printer, null, context);
        }

        public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            // The order is fetched before the stored item is checked, so a null orderId or an
            // unknown order is handled by GetOrderById and Value rather than by the early return.
            var order = PluginContext.Operations.GetOrderById(orderId.Value);

            StorageItem data = RalvoRio.Storage.GetData(orderId.Value);
            // Orders without a stored item, or already cancelled, are skipped, so a confirmed
            // cancel is not sent again.
            if (data == null || data.canceled)
            {
                return;
            }
            PluginContext.Log.Info($"On Order deleted {order.Id}");
			Api api = new Api();
			// A separate Api instance is used here, holding the token from settings and the
			// shared Api's proxy.
			api.Token = Properties.Settings.Default.Token;
			api.Proxy = RalvoRio.API.Proxy;
            CancelPurchaseRequest request = new CancelPurchaseRequest();
            request.external_purchase_id = order.Id.ToString();
            // canceled is set, and saved, only when the service confirms the cancel, so a failed
            // send is repeated by a later call.
            if (api.send(request, true)?.success == true)
            {
                data.canceled = true;
                RalvoRio.Storage.Save(order.Id, true);
            }
        }
        /// <summary>
        /// Repeats the ReturnPayment steps line for line, so any change to the cancel logic must be
        /// made in both methods.
        /// </summary>
        public void ReturnPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            var order = PluginContext.Operations.GetOrderById(orderId.Value);

            StorageItem data = RalvoRio.Storage.GetData(orderId.Value);
            if (data == null || data.canceled)
            {
                return;
            }
            PluginContext.Log.Info($"On Order deleted {order.Id}");
			Api api = new Api();
			api.Token = Properties.Settings.Default.Token;
			api.Proxy = RalvoRio.API.Proxy;
            CancelPurchaseRequest request = new CancelPurchaseRequest();
            request.external_purchase_id = order.Id.ToString();
            if (api.send(request, true)?.success == true)
            {
                data.canceled = true;
                RalvoRio.Storage.Save(order.Id, true);
            }
        }

        /// <summary>
        /// Returns that are not tied to an order are rejected with NotSupportedException.
        /// </summary>
        public void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager)
        {
            throw new NotSupportedException();
        }

    }
}
