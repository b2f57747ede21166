/*
 * Binds a loyalty guest to a front order, lets the cashier choose how many bonuses to write off,
 * then reports the purchase to the loyalty service and cancels it when the payment is returned.
 * CollectData looks up the guest and stores a StorageItem keyed by order id in RalvoRio.Storage.
 * OnPaymentAdded requests the possible write-off, shows UserWindow and sets the payment and
 * discount sums through Helper.SetType. Pay builds a PurchaseRequest from the cheque and the
 * stored item and marks the item paid. The storage item is the state these calls share, and each
 * of the three saves it in a finally block, so it persists even when they throw. Every return and
 * emergency-cancel path ends in ReturnPaymentInternal, and the silent variants reuse the
 * interactive methods with no view manager.
 */
namespace Resto.Front.Api.RalvoRio
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;
    using System.Text.RegularExpressions;
    using System.Windows;
    using System.Xml.Linq;

    using Resto.Front.Api.Attributes;
    using Resto.Front.Api.Data.Organization;
    using Resto.Front.Api.Data.Orders;
    using Resto.Front.Api.Data.Payments;
    using Resto.Front.Api.Data.Security;
    using Resto.Front.Api.Exceptions;
    using Resto.Front.Api.UI;
    using Resto.Front.Api.RalvoRio.Helpers;
    using Resto.Front.Api.RalvoRio.Logger;
    using System.Collections.ObjectModel;
    using Resto.Front.Api.RalvoRio.Models;
    using Resto.Front.Api.RalvoRio.Properties;
    using Resto.Front.Api.Data.Cheques;
    using Resto.Front.Api.Data.Brd;

    /// <summary>
    /// Примерная реализация внешнего процессора оплат. 
    /// Содержит методы, которые будут вызывать при оплате внешней картой, по сертификату и т.п.
    /// </summary>
    public class DrabeTorPaymentProcessor : IPaymentProcessor
    {
        /// <summary>
        /// The ids are read when the instance is constructed, and Guid.Empty takes the place of
        /// whichever of RalvoRio.Main or RalvoRio.DiscountType is null at that moment.
        /// </summary>
        private List<Guid> paymentTypeIds = new List<Guid>{ RalvoRio.Main?.Id ?? Guid.Empty,
                                                          RalvoRio.DiscountType?.Id ?? Guid.Empty,
                                                        };
        /// <summary>
        /// Static, so every instance of the processor writes through this one logger under the same
        /// name.
        /// </summary>
        private static readonly PluginLogger _logger = new PluginLogger("DrabeTorPaymentProcessor");
                /// <summary>
                /// Ключ для определения типа внешнего процессора
                /// </summary>
                public string PaymentSystemKey
        {
            get
            {
                return "DrabeTorPayment";
            }
        }

        /// <summary>
        /// Имя внешнего процессора
        /// </summary>
        public string PaymentSystemName
        {
            get
            {
                return "DrabeTor Payment";
            }
        }

        /// <summary>
        /// В этом методе идет определение логики, когда нужны данные для оплаты (например, ввести номер купона)
        /// Если возвращается false, то формой оплаты automaticSilentOnly будет отклонена
        /// </summary>
        /// <param name="sum"></param>
        /// <param name="orderId"></param>
        /// <param name="paymentTypeId"></param>
        /// <returns></returns>
        public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context)
        {
            // A null write_off_confirmation_required counts as not required, because only true
            // fails the first test. With confirmation required, silent payment is allowed only in
            // kiosk mode after the SMS was already verified for this order. With no guest stored
            // there is nothing to pay silently with.
            StorageItem data = RalvoRio.Storage.GetData((Guid)orderId);
            if (data?.response == null)
            {
                return false;
            }
            // Worked cases: write_off_confirmation_required null or false gives true. True with
            // kiosk_mode off gives false. True with kiosk_mode on gives true only if sms_verified
            // was set for this order, which is the same rule Pay uses to skip the SMS prompt.
            return data.response.write_off_confirmation_required != true || (Settings.Default.kiosk_mode && data.sms_verified);
        }

        /// <summary>
        /// Собрать данные для оплаты. Здесь можно показательно открыть форму. Эта форма может быть вызвана перед revitaliseOrder
        /// </summary>
        /// <param name="orderId">Id заказа для которого собираются данные</param>
        /// <param name="paymentTypeId">тип платежа</param>
        /// <param name="viewManager">Костыль для RF. Если вызов идет из под RF, то поведение может отличаться</param>
        public void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            _logger.InfoOrder("CollectData", orderId, "CollectData");

            // The cashier name is set on the shared RalvoRio.API object before any lookup, so
            // requests sent through that object afterwards carry the current cashier.
            RalvoRio.API.CashierName = cashier.Name;

            try
            {
                StorageItem data = RalvoRio.Storage.GetData(orderId);

                // A guest is looked up only when none is stored for the order. An item that
                // already has a response is kept as is, with no prompt.
                if (data == null || data.response == null)
                {
                    // With HidePluginOnPrecheque set, an order already in Bill status refuses a
                    // new binding. The exception goes to the first catch, which drops the stored
                    // item.
                    if (Settings.Default.HidePluginOnPrecheque && PluginContext.Operations.GetOrderById(orderId).Status == OrderStatus.Bill)
                    {
                        throw new PaymentActionFailedException(Properties.Ui.OrderInPrechequeCannotBindGuest);
                    }

                    IOrder order = PluginContext.Operations.GetOrderById(orderId);
                    string identifier = null;
                    // The identifier is filled by reference with the value the guest was found by.
                    // It is kept in the item so that OnPaymentAdded can later refresh the guest
                    // through BuyerInfo.
                    BuyerInfoResponse card = Helper.GetCardExec(viewManager, orderId, context, cashier.Name, ref identifier, true);
                     // Unless loyalty_without_client is set, a card with neither a number nor a
                     // phone counts as not found. With the setting on, a null card is stored, and
                     // Pay later rejects it.
                     if (!Settings.Default.loyalty_without_client)
                    {
                        if (card == null || (string.IsNullOrEmpty(card.card_number) && string.IsNullOrEmpty(card.phone)))
                        {
                            throw new PaymentActionFailedException(Properties.Ui.ClientNotFound);
                        }
                    }

                    
                    // An item may already exist with a null response. Then only the response is
                    // replaced, and its other fields such as identifier and promocode are kept.
                    if (data == null)
                    {
                        data = new StorageItem
                        {
                            orderId = orderId,
                            response = card,
                            identifier = identifier
                        };
                        RalvoRio.Storage.AddData(data);
                    }
                    else
                    {
                        data.response = card;
                    }

                }
            }
            catch( PaymentActionFailedException ex)
            {
                // Removing the item means the next CollectData for this order starts a fresh
                // lookup instead of reusing a half-bound guest.
                RalvoRio.Storage.RemoveData(orderId);
                _logger.ErrorOrder("Payment action failed", orderId, ex, "CollectData");
                throw;
            }
            catch (Exception ex)
            {
                _logger.ErrorOrder("Error paying", orderId, ex, "CollectData");
                // Any other error is rethrown as a payment failure carrying its message. Here the
                // stored item is left in place.
                throw new PaymentActionFailedException(ex.Message);
            }
            finally
            {
                // Runs on success and on every failure path, after any removal above.
                RalvoRio.Storage.Save(orderId);
            }
        }

        /// <summary>
        /// Процедура отмены оплаты(Кнопкой "Экстренная отмена оплаты"). Вызывается в случае если ошибка критична и нужно отменить
        /// оплату и оставить чек открытым
        /// </summary>
        /// <param name="sum"></param>
        /// <param name="orderId"></param>
        /// <param name="paymentTypeId"></param>
        public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            _logger.InfoOrder($"EmergencyCancelPayment on sum: {sum}", orderId, "EmergencyCancelPayment");
            // Emergency cancel does the same work as a normal return: it cancels the whole
            // purchase at the service.
            ReturnPayment(sum, orderId, paymentTypeId, transactionId, pointOfSale, cashier, printer, viewManager, context);
        }

        /// <summary>
        /// Процедура отмены оплаты (Кнопкой "Экстренная отмена оплаты"). Вызывается в случае если ошибка критична и нужно отменить
        /// оплату и оставить чек открытым. Вызывается при оплате silentOnly
        /// </summary>
        /// <param name="sum"></param>
        /// <param name="orderId"></param>
        /// <param name="paymentTypeId"></param>
        /// <param name="transactionId"></param>
        public void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            _logger.InfoOrder($"EmergencyCancelPaymentSilently on sum: {sum}", orderId, "EmergencyCancelPaymentSilently");

            // No view manager is passed, matching the silent contract.
            ReturnPayment(sum, orderId, paymentTypeId, transactionId, pointOfSale, cashier, printer, null, context);
        }

        /// <summary>
        /// Вызывается, когда платеж внешнего типа добавили в чек. Для редактируемых в данный момент заказов может не вызываться.
        /// </summary>
        public void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operations, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            // Kept outside the loop so that a guest refreshed after a Change survives later
            // passes. It is written back to the item after the loop.
            BuyerInfoResponse payInfo = null;
            bool repeat = false;
            StorageItem data = null;
            try           
            {
                _logger.InfoOrder($"On payment added", order, "OnPaymentAdded");

                data = RalvoRio.Storage.GetData(order.Id);
                
                // With no stored guest the payment is left untouched. The finally block still
                // saves and calls ToggleUserPoints with a null item.
                if(data == null)
                {
                    _logger.InfoOrder($"StorageData is null", order, "OnPaymentAdded");
                    return;   
                }

                Helper.AddClient(order.Id, data, data.response, operations);

                payInfo = data.response;
               
                repeat = false;

                // The request is built once and resent unchanged on each pass of the loop. Only
                // payInfo is refreshed after a Change.
                WriteOffRequestRequest request = Helper.PrepareWriteOffRequest(order, data.response, data.write_off, data);

                do
                {
                    bool error = false;
                    string error_message = null;
                    repeat = false;
                    // Every reply, including null or unsuccessful ones, overwrites the previous
                    // write_off in the item.
                    WriteOffRequestResponse response = RalvoRio.API.send(request) as WriteOffRequestResponse;

                    data.write_off = response;

                    if (response != null && response.success)
                    {
                        data.discount = response.total_discount_drabetor;
                        // The window is shown synchronously on the UI dispatcher. Exceptions from
                        // the actions are caught inside the lambda and recorded in error and
                        // error_message, then rethrown on this thread below.
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            try
                            {
                                var userWindow = new UserWindow(ref payInfo, ref response, order.ResultSum, RalvoRio.API, cashier.Name, order, viewManager);
                                
                                userWindow.ShowDialog();

                                _logger.InfoOrder("Action is " + userWindow.Actions.ToString(), order, "OnPaymentAdded");

                                // A null response from the window keeps the service reply, and a
                                // null promocode keeps the stored one. Pay sends that promocode in
                                // the purchase.
                                response = userWindow.response ?? response;
                                data.promocode = userWindow.Promocode ?? data.promocode;

                                // Change sends the window's data and, when it succeeds, reloads
                                // the guest by the stored identifier. repeat is set either way, so
                                // the write-off request and window run again.
                                if (userWindow.Actions == Actions.Change)
                                {
                                    if(payInfo.registration_confirmation_required)
                                    {
                                        Helper.VerifySms(Properties.Ui.ConfirmSms, viewManager, payInfo.phone, true);
                                    }  

                                    if (RalvoRio.API.send(userWindow.Data, false).success == true)
                                    {
                                        payInfo = RalvoRio.API.BuyerInfo(data.identifier);
                                    }
                                    repeat = true;
                                }
                                // Cancel keeps the loyalty discount at total_discount_drabetor and
                                // zeroes this payment. The thrown cancellation leaves the lambda
                                // as an error with no message and becomes a
                                // PaymentActionCancelledException below.
                                if (userWindow.Actions == Actions.Cancel)
                                {
                                    Helper.SetType(RalvoRio.Discount, order.Id, response.total_discount_drabetor, response.total_discount_drabetor, response.total_discount_drabetor, operations);
                                    Helper.SetType(paymentItem.Type, order.Id, 0, 0, 0, operations);

                                    throw new PaymentActionCancelledException();
                                }
                                // Clear drops the stored item and unbinds the client found by the
                                // guest's phone. It then fails with a message that asks the
                                // cashier to pick the payment again, which surfaces as
                                // PaymentActionFailedException.
                                if (userWindow.Actions == Actions.Clear)
                                {
                                    RalvoRio.Storage.RemoveData(order.Id);
                                    repeat = false;
                                    IClient client = PluginContext.Operations.TryGetClientByPhone(payInfo.phone, PluginContext.Operations.AuthenticateByPin("PIN_PLACEHOLDER"));
                                    Helper.RemoveClientFromOrder(order.Id, data, client, operations);
                                    PluginContext.Operations.AddNotificationMessage(Properties.Ui.ClientUnboundSelectPaymentAgain, PaymentSystemName, TimeSpan.FromSeconds(5));
                                    throw new PaymentActionFailedException(Properties.Ui.ClientUnboundSelectPaymentAgain);
                                }
                                // Accrue shows the masked phone, balance and name, applies the
                                // discount, sets this payment to zero and cancels it, so no
                                // bonuses are written off.
                                if (userWindow.Actions == Actions.Accrue)
                                {
                                    if (payInfo != null)
                                    {
                                        PluginContext.Operations.AddNotificationMessage(string.Format(Properties.Ui.CardAccrueNotification, CardUtils.MaskCardTrack(payInfo.phone), payInfo.balance, payInfo.name), PaymentSystemName, TimeSpan.FromSeconds(5));
                                    }
                                    Helper.SetType(RalvoRio.Discount, order.Id, response.total_discount_drabetor, response.total_discount_drabetor, response.total_discount_drabetor, operations);
                                    Helper.SetType(paymentItem.Type, order.Id, 0, 0, 0, operations);
                                    repeat = false;
                                    throw new PaymentActionCancelledException();
                                }
                                // WriteOff zeroes every payment in the order and then sets this
                                // one to write_off_available. For example, write_off_available 300
                                // and total_discount_drabetor 50 leave this payment at 300, the
                                // loyalty discount at 50 and other payments at 0.
                                if (userWindow.Actions == Actions.WriteOff)
                                {
                                    data.write = response.write_off_available;
                                    data.discount = response.total_discount_drabetor;

                                    foreach (var payment in order.Payments)
                                    {
                                        Helper.SetType(payment.Type, order.Id, 0, 0, 0, operations);
                                    }

                                    Helper.SetType(paymentItem.Type, order.Id, response.write_off_available, 0, response.write_off_available, operations);
                                    Helper.SetType(RalvoRio.Discount, order.Id, response.total_discount_drabetor, response.total_discount_drabetor, response.total_discount_drabetor, operations);
                                    _logger.InfoOrder($"Balance: {response.balance}. Write off available: {response.write_off_available}", order, "OnPaymentAdded");
                                    PluginContext.Operations.AddNotificationMessage(string.Format(Properties.Ui.BalanceWriteOffNotification, response.balance, response.write_off_available, response.card_payment_available), PaymentSystemName, TimeSpan.FromSeconds(Settings.Default.NotifyTime));
                                    repeat = false;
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
                        // Converts the flags set inside the dispatcher call back into exceptions.
                        // A null message means cancellation, anything else means failure.
                        if(error)
                        {
                            if(error_message == null)
                            {
                                throw new PaymentActionCancelledException();
                            } else
                            {
                                throw new PaymentActionFailedException(error_message);
                            }
                        }
                    }
                    else
                    {
                        // A null or unsuccessful reply zeroes this payment and ends the loop
                        // without throwing, so the payment stays in the order at zero.
                        Helper.SetType(paymentItem.Type, order.Id, 0, 0, 0, operations);
                        break;
                    }

                }
                while (repeat);

                // The possibly refreshed guest replaces the stored one, so Pay sends its phone.
                if (payInfo != null)
                {
                    data.response = payInfo;
                }
            }
            catch (PaymentActionCancelledException)
            {
                // This second zeroing also covers cancellations raised by the Change path.
                _logger.InfoOrder($"PaymentActionCancelledException set type sum = 0", order, "OnPaymentAdded");
                Helper.SetType(paymentItem.Type, order.Id, 0, 0, 0, operations);

                throw;
            }
            catch (PaymentActionFailedException)
            {
                // A failure, such as the one Clear raises, reaches the front the same way.
                Helper.SetType(paymentItem.Type, order.Id, 0, 0, 0, operations);
                throw;
            }
            catch (Exception ex)
            {
                // Unexpected errors are logged and the payment is zeroed, but nothing is rethrown,
                // so the front continues with a zero sum.
                _logger.ErrorOrder("Error paying", order, ex, "OnPaymentAdded");
                Helper.SetType(paymentItem.Type, order.Id, 0, 0, 0, operations);
            }
            finally
            {
                RalvoRio.Storage.Save(order.Id);
                // Receives the item captured at the start, which may be null or one that Clear has
                // already removed from storage.
                RalvoRio.ToggleUserPoints(data);
            }
        }

        /// <summary>
        /// Вызывается, когда платеж внешнего типа удаляют из чека. Для редактируемых в данный момент заказов может не вызываться.
        /// </summary>
        /// <param name="order"></param>
        /// <param name="paymentItem"></param>
        public void OnPaymentDeleting (IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            // Only logs. Stored guest data and any write-off state stay as they are.
            _logger.InfoOrder("On payment deleting", order, "OnPaymentDeleting");
        }

        /// <summary>
        /// Вызывается при попытке редактирования предварительного платежа. Если возвращается true, платеж передается на редактирование.
        /// Если нужно выполнить дополнительную логику — выполнить ее и вернуть false, редактирование не состоится.
        /// </summary>
        /// <param name="order"></param>
        /// <param name="paymentItem"></param>
        /// <returns></returns>
        public bool OnPreliminaryPaymentEditing (IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            // Always false, so the front never opens a preliminary payment of this type for
            // editing.
            return false;
        }

        /// <summary>
        /// Внешняя оплата в чеке
        /// </summary>
        /// <param name="sum">Сумма оплаты</param>
        /// <param name="order">заказ</param>
        /// <param name="paymentItem">Способ оплаты</param>
        /// <param name="transactionId">Идентификатор транзакции</param>
        /// <param name="pointOfSale">Торговая точка (на которой идёт продажа)</param>
        /// <param name="cashier">Кассир</param>
        /// <param name="operationService">Интерфейс, содержащий основные методы CashServer и позволяющий вызывать их из любого километра плагина</param>
        /// <param name="printer">Чековый принтер. Позволяет печатать чек.</param>
        /// <param name="viewManager">Позволяет показывать различные окна и диалоги</param>
        public void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            try
            {
                // Holding Helper.lock_object means only one Pay runs at a time, together with any
                // other code that locks the same object.
                lock (Helper.lock_object)
                {
                    _logger.InfoOrder($"Pay on sum: {sum}. Order Sum = {order.ResultSum}", order, "Pay");

                    string legalName = RalvoRio.GetLegalName(pointOfSale);
                    // Yields null when no applied discount has RalvoRio.Discount's type or when
                    // RalvoRio.Discount is null, because a Guid never equals a null Guid?.
                    var discount = order.AppliedDiscounts.FirstOrDefault(a => a.Discount.DiscountType.Id == RalvoRio.Discount?.Id);

                    StorageItem storageData = RalvoRio.Storage.GetData(order.Id);

                    ChequeItem[] cheque = Helper.GetCheque(order, legalName, discount);

                    BuyerInfoResponse payInfo = storageData?.response;
                    // With loyalty_without_client a missing guest may be stored; there is no one
                    // to write bonuses off from.
                    if (payInfo == null)
                    {
                        throw new PaymentActionFailedException(Properties.Ui.ClientNotFound);
                    }

                    // A BindingList is used as the Collection that the request's items expect.
                    Collection<PurchaseRequestItem> items = new BindingList<PurchaseRequestItem>();

                    foreach (ChequeItem item in cheque)
                    {
                        var purchaseItem = new PurchaseRequestItem
                        {
                            amount = item.amount,
                            cost = 0,
                            quantity = item.quantity,
                            discount = item.discount,
                            type = item.isService ? "service" : "other",
                            name = item.product,
                            groups = item.groups,
                            tags = item.tags?.ToList<string>(),
                            external_item_id = item.external_item_id
                        };
                        // A negative discount, a surcharge, is folded into the amount. For
                        // example, amount 100 with discount -10 becomes amount 110 with discount
                        // 0.
                        if(purchaseItem.discount < 0)
                        {
                            purchaseItem.amount -= purchaseItem.discount;
                            purchaseItem.discount = 0;
                        }

                        items.Add(purchaseItem);
                    }

                    // A null flag skips confirmation. When the flag is true, an SMS is asked for
                    // unless kiosk mode is on and the SMS was already verified, which mirrors
                    // CanPaySilently.
                    if (payInfo.write_off_confirmation_required != null)
                    {
                        if((bool)payInfo.write_off_confirmation_required)
                        {
                            if (!Settings.Default.kiosk_mode || !storageData.sms_verified)
                            {
                                Helper.VerifySms(string.Format(Properties.Ui.ConfirmWriteOffSms, sum), viewManager, payInfo.phone);
                            }
                        }
                    }

                    // write_off_bonus is the sum of this payment, payment is what the order has
                    // already processed, and card payment and item cost are sent as 0. The
                    // promocode from the window wins over the guest's own promocode.
                    PurchaseRequest request = new PurchaseRequest()
                    {
                        cashier_name = order.Cashier?.Name,
                        persons = order.EstimatedGuestsCount,
                        waiters_names = (order.Waiter is null) ? null : new Collection<string> { order.Waiter?.Name },
                        external_purchase_id = order.Id.ToString(),
                        sale_channel = (Settings.Default.use_sale_channel) ? ((order is IDeliveryOrder) ? "delivery" : "in_institution") : null,
                        phone = payInfo.phone,
                        write_off_bonus = sum,
                        payment = order.ProcessedPaymentsSum,
                        items = items,
                        table = order.Tables.FirstOrDefault() ? .Number.ToString(),
                        card_payment_amount = 0,
                        promocode = storageData.promocode ?? storageData?.response?.promocode
                    };

                    // A sale channel stored for the order overrides the one derived from
                    // use_sale_channel and the order kind.
                    if (!string.IsNullOrEmpty(storageData.sale_channel))
                    {
                        request.sale_channel = storageData.sale_channel;
                    }

                    _logger.InfoOrder($"Cashier name: {cashier?.Name}. Phone number: {payInfo.phone}. Sum: {sum}", order, "Pay");

                    // Overwrites the order's cashier with the cashier performing this payment, or
                    // with null when none is given.
                    request.cashier_name = cashier?.Name;

                    PurchaseResponse response = RalvoRio.API.send(request) as PurchaseResponse;
                    // Only a confirmed purchase sets processed and paid and keeps the response.
                    // Anything else fails the payment with the service's error text or a default
                    // message.
                    if (response?.success == true)
                    {
                        storageData.processed = true;
                        storageData.paid = true;
                        PluginContext.Operations.AddNotificationMessage( string.Format(Properties.Ui.WriteOffAccrueBalanceNotification, response.total_write_off_bonus, response.balance, response.total_write_on_bonus), PaymentSystemName, TimeSpan.FromSeconds(Settings.Default.NotifyTime));
                        _logger.InfoOrder($"Списано: {response.total_write_off_bonus}, Начислено: {response.total_write_on_bonus}. Баланс: {response.balance}", order, "Pay");
                        _logger.InfoOrder("print_on_check: " + response.print_on_check, order, "Pay");
                        storageData.purchase = response;
                        // Printing happens only after the purchase succeeded, and an exception
                        // from printing does not leave this block.
                        if (!string.IsNullOrWhiteSpace(response.print_on_check))
                        {
                            try
                            {
                                // Split on both '\r' and '\n', as the service sends it, without <BREAK> handling.
                                ReceiptSlip printReceiptSlip = new ReceiptSlip() { Doc = Helper.GetDoc(response.print_on_check.Split( new char[] { '\r', '\n' })) };
                                printer.Print(printReceiptSlip);
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                    else
                    {
                         throw new PaymentActionFailedException(response?.error_description ?? Properties.Ui.BonusPaymentError);
                    }
                }
                
            }
             catch (PaymentActionFailedException)
            {
                throw;
            }
            catch (Exception ex)
            {
                _logger.ErrorOrder("Error paying", order, ex, "Pay");
                throw new PaymentActionFailedException(ex.Message);
            }
            finally
            {
                // Saves the item even when the purchase failed, keeping any verification or
                // promocode state.
                RalvoRio.Storage.Save(order.Id);
            }
        }

        public void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            _logger.InfoOrder($"PaySilently on sum: {sum}", order, "PaySilently");

            // Runs the interactive Pay with the plugin's operation service and a null view
            // manager.
            Pay(sum, order, paymentItem, transactionId, pointOfSale, cashier, PluginContext.Operations, printer, null, context);
        }

        /// <summary>
        /// Выполняет операции по возврату средств на кассу
        /// </summary>
        /// <param name="sum"></param>
        /// <param name="orderId"></param>
        /// <param name="paymentTypeId"></param>
        /// <param name="pointOfSale"></param>
        /// <param name="cashier"></param>
        public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            _logger.InfoOrder($"ReturnPayment on sum: {sum}", orderId, "ReturnPayment");
            // The sum is not used. The whole purchase is cancelled by order id.
            ReturnPaymentInternal(orderId);
        }

        /// <summary>
        /// Выполняет операции по возврату средств на кассу (исключительно для внесений)
        /// </summary>
        /// <param name="sum"></param>
        /// <param name="orderId"></param>
        /// <param name="paymentTypeId"></param>
        /// <param name="pointOfSale"></param>
        /// <param name="cashier"></param>
        /// <param name="printer"></param>
        public void ReturnPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            _logger.InfoOrder($"ReturnPaymentSilently on sum: {sum}", orderId, "ReturnPaymentSilently");
            ReturnPaymentInternal(orderId);
        }

        private void ReturnPaymentInternal(Guid? orderId)
        {
            // The order is resolved by its id, and the stored item is then fetched by the order's
            // own id.
            IOrder order = PluginContext.Operations.GetOrderById((Guid)orderId);

            StorageItem storageData = RalvoRio.Storage.GetData(order.Id);

            // A missing item means nothing was sent, and canceled means the cancel was already
            // confirmed, so a repeated return does nothing.
            if(storageData == null || storageData.canceled)
            {
                _logger.InfoOrder($"Order is canceled or no data", orderId, "ReturnPaymentInternal");
                return;
            }

            // This uses a new Api with the token from settings and the shared RalvoRio.API's
            // proxy. The item is marked canceled, and saved, only when the service confirms the
            // cancel, so a refused or failed one is tried again by a later return.
            Api api = new Api();
            api.Token = Settings.Default.Token;
            api.Proxy = RalvoRio.API.Proxy;
            CancelPurchaseRequest request = new CancelPurchaseRequest();
            request.external_purchase_id = order.Id.ToString();
            // The service matches the cancellation to the purchase by the same
            // external_purchase_id that Pay sent, which is the order id.
            var result = api.send(request);

            if (result?.success == true)
            {
                storageData.canceled = true;
                RalvoRio.Storage.Save(order.Id);
            }
        }

        /// <summary>
        /// Выполнить возврат средств на кассу без чека
        /// </summary>
        /// <param name="sum"></param>
        /// <param name="orderId"></param>
        /// <param name="paymentTypeId"></param>
        /// <param name="pointOfSale"></param>
        /// <param name="cashier"></param>
        /// <param name="printer"></param>
        /// <param name="viewManager"></param>
        public void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager)
        {
            // Only logs. No request is sent and the stored item is not changed.
            _logger.InfoOrder($"ReturnPaymentWithoutOrder on sum: {sum}", orderId, "ReturnPaymentWithoutOrder");
        }
    }
}
