/*
 * Connects the point-of-sale front to an external bonus and discount service. It registers two
 * payment processors, keeps one StorageItem per order in the shared static Storage, and sends
 * write-off requests and purchases through the shared static API. A guest is bound to an order
 * from the order button, the local HTTP server, the LoyaltyExchange external operations, or a
 * scanned value found in order data or comments. Each of these paths stores the guest reply, asks
 * the service what may be written off, and applies the discount and payment types. On navigation
 * to payment, precheque printing and debounced order changes the write-off is recomputed, and a
 * closed order is sent as a purchase under a lock, with failed sends retried by a timer.
 */
namespace Resto.Front.Api.RalvoRio
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Security;
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using System.Security.Cryptography.X509Certificates;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Windows;
    using System.Xml;
    using System.Xml.Linq;
    using Amazon;
    using Amazon.Runtime;
    using Amazon.S3;
    using Amazon.S3.Model;
    using Helpers;
    using Logger;
    using Models;
    using Newtonsoft.Json;
    using Resto.Front.Api.Attributes;
    using Resto.Front.Api.Data.Assortment;
    using Resto.Front.Api.Data.Brd;
    using Resto.Front.Api.Data.Cheques;
    using Resto.Front.Api.Data.Common;
    using Resto.Front.Api.Data.DataTransferObjects;
    using Resto.Front.Api.Data.Organization;
    using Resto.Front.Api.Data.Orders;
    using Resto.Front.Api.Data.Payments;
    using Resto.Front.Api.Data.Screens;
    using Resto.Front.Api.Data.Security;
    using Resto.Front.Api.Exceptions;
    using Resto.Front.Api.Extensions;
    using Resto.Front.Api.UI;
    using Resto.Front.Api.Data.View;
    using Resto.Front.Api.Data.Organization.Sections;
    using Resto.Front.Api.OperationContexts;
    using Properties;

    /// <summary>
    /// Плагин, реализующий платежную систему DrabeTor
    /// </summary>
    [PluginLicenseModuleId(21023018)]
    public partial class RalvoRio : IFrontPlugin, IDisposable, IObserver<EntityChangedEventArgs<IOrder>>, IObserver<IScreen>, IObserver<EntityChangedEventArgs<IDeliveryOrder>>
    {
        /// <summary>
        /// Shared by every static and instance member. It is created in the static constructor, so
        /// it already exists when the instance constructor starts logging.
        /// </summary>
        private static readonly PluginLogger _logger;
        /// <summary>
        /// The host application version, or null when its string cannot be parsed. It decides
        /// whether BeforeDoCheque is subscribed.
        /// </summary>
        private static readonly Version IikoVersion;

        /// <summary>
        /// Passed to AuthenticateByPin wherever a host operation needs an authorised user:
        /// discount, payment, reserve and client edits.
        /// </summary>
        private const string Pin = "<PIN>";

        public const int ModuleId = 21023018;
        /// <summary>
        /// Holds every registration and subscription made in the constructor. Dispose pops them, so
        /// they are released in the reverse of the order in which they were pushed.
        /// </summary>
        private readonly Stack<IDisposable> subscriptions;
        /// <summary>
        /// Exists only when the waiter HTTP setting is on; Dispose copes with null.
        /// </summary>
        HttpServer server;
        /// <summary>
        /// Replaced on each payment-screen update that needs reordering, so only the latest pending
        /// callback is kept.
        /// </summary>
        Timer payment_screen_timer;

        public static List<Guid> cancelled = new List<Guid>();
        public static IDisposable button;

        /// <summary>
        /// Per-order state (guest reply, write-off, sums, processed flag). It is shared by every
        /// handler, including timer callbacks and HTTP requests, and is assigned in the
        /// constructor.
        /// </summary>
        public static ListStorage<StorageItem> Storage { get; set; }

        /// <summary>
        /// The client for the loyalty service. Its token and proxy are set once in the constructor
        /// from settings.
        /// </summary>
        public static Api API { get; set; }
        /// <summary>
        /// Timers are disposed first, so no callback starts against a server or dispatcher that is
        /// being torn down. The UI dispatcher is stopped only if this plugin created it.
        /// </summary>
        public void Dispose()
        {
            payment_screen_timer?.Dispose();
            offline_sending_timer?.Dispose();
            upload_menu_timer?.Dispose();
            order_changed_timer?.Dispose();
            server?.Dispose();
            ShutdownUiDispatcher();

            // Popping the stack unregisters payment systems, buttons, external operations and
            // notifications in the reverse of the order in which the constructor pushed them.
            while (subscriptions.Count > 0)
            {
                subscriptions.Pop().Dispose();
            }
        }

        /// <summary>
        /// The discount processor's payment type: the first active type for its system key. It is
        /// null when the processor has not been created yet or no type is active. It is looked up
        /// on every read, so a type disabled in the host stops being returned at once.
        /// </summary>
        public static IPaymentType DiscountType
        {
            get
            {
                _logger.Info("Getting discount payment", "DiscountType");
                if (DiscountProcessor == null)
                {
                    _logger.Info("Discount processor is null", "DiscountType");
                    return null;
                }

                var types = PluginContext.Operations.GetActivePaymentTypes(DiscountProcessor.PaymentSystemKey);
                return types.FirstOrDefault();
            }

        }

        /// <summary>
        /// The same lookup as DiscountType, for the main processor's system key; it is also read
        /// again on every access.
        /// </summary>
        public static IPaymentType Main
        {
            get
            {
                _logger.Info("Getting main payment", "Main");
                if (MainProcessor == null)
                {
                    _logger.Info("Main processor is null", "Main");
                    return null;
                }

                var types = PluginContext.Operations.GetActivePaymentTypes(MainProcessor.PaymentSystemKey);
                return types.FirstOrDefault();
            }

        }

        public static DrabeTorDiscountProcessor DiscountProcessor { get; set; }
        public static DrabeTorPaymentProcessor MainProcessor { get; set; }


        /// <summary>
        /// The host discount type whose name equals the discount_type setting. It is null when no
        /// type has that name or when the host returns no list.
        /// </summary>
        public static IDiscountType Discount
        {
            get
            {
                var types = PluginContext.Operations.GetDiscountTypes();
                if (types == null)
                {
                    return null;
                }
                return types.FirstOrDefault(a => a.Name == Settings.Default.discount_type);
            }
        }



        /// <summary>
        /// Resends failed purchases every 60 seconds, after a first delay of 60 seconds. It exists
        /// only when offline sending is enabled.
        /// </summary>
        System.Threading.Timer offline_sending_timer;
        /// <summary>
        /// Checks once a minute whether the menu should be uploaded. It exists only when menu
        /// upload is enabled.
        /// </summary>
        System.Threading.Timer upload_menu_timer;
        /// <summary>
        /// Builds the shared state, registers the processors and handlers, and starts the optional
        /// server and timers. Only licence and payment-system registration failures are caught, and
        /// both shut the plugin down. Anything registered before such a failure stays in the stack
        /// for Dispose to release.
        /// </summary>
        public RalvoRio()
        {
            // Applied on this thread before any string from Ui is used, including the button
            // captions below.
            Ui.ApplyLanguage();

            LogSettings();

            subscriptions = new Stack<IDisposable>();

            // Storage and API are created before any handler is registered, because the first
            // notification may already read them.
            Storage = new ListStorage<StorageItem>("data.json");
            API = new Api();
            API.Token = Settings.Default.Token;
            // A proxy is used only when a server is set; without one, the port setting is ignored.
            if (!string.IsNullOrEmpty(Settings.Default.proxy_server))
            {
                API.Proxy = new WebProxy(Settings.Default.proxy_server, Settings.Default.proxy_port);
            }
            // These ServicePointManager settings are process-wide, so they also apply to any other
            // HTTPS traffic inside the host process.
            ServicePointManager.Expect100Continue = true;
            ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            // The callback accepts a server certificate only when the platform reported no policy
            // errors, the same result as default validation.
            ServicePointManager.ServerCertificateValidationCallback =
            new RemoteCertificateValidationCallback(
                    delegate (object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors) { return sslPolicyErrors == SslPolicyErrors.None; }
             );
            _logger.Info("DrabeTor Payment Type Initialization started.", ".ctor");

            // The file version of this assembly is read from its file on disk and handed to API
            // together with the host version.
            var version = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
            API.version_pos = PluginContext.Integration.GetApplicationVersion();
            API.version_plugin = version;

            try
            {
                // Started before the processors, because dialogs opened from any handler are
                // marshalled to Application.Current's dispatcher.
                InitializeUiDispatcher();

                DiscountProcessor = new DrabeTorDiscountProcessor();
                // Both processors are kept in static properties so that DiscountType and Main,
                // which static helpers use, can reach their system keys.
                MainProcessor = new DrabeTorPaymentProcessor();


                // When host discounts are in use, the discount processor is created but never
                // registered as a payment system.
                if (!Settings.Default.use_iiko_discounts)
                {
                    subscriptions.Push(PluginContext.Operations.RegisterPaymentSystem(
                        DiscountProcessor, false));
                }

                subscriptions.Push(PluginContext.Operations.RegisterPaymentSystem(
                    MainProcessor, false));

                // Precheque printing refreshes the write-off and adds the service's text, or the
                // PrechequeText fallback, after the footer.
                subscriptions.Push(PluginContext.Notifications.BillChequePrinting.Subscribe(BillChequePrinting));
                _logger.Info("Iiko version: " + IikoVersion?.ToString(), ".ctor");
                if (IikoVersion != null && IikoVersion > new Version(9, 5))
                {
                    subscriptions.Push(PluginContext.Notifications.BeforeDoCheque.Subscribe(BeforeDoCheque));
                }

                // Billing only logs payment state, navigation to payment recalculates the
                // write-off, and a split moves guest state to the new orders.
                subscriptions.Push(PluginContext.Notifications.BeforeOrderBill.Subscribe(BeforeOrderBill));

                subscriptions.Push(PluginContext.Notifications.NavigatingToPaymentScreen.Subscribe(NavigateToPaymentScreen));
                subscriptions.Push(PluginContext.Notifications.OrderSplittedByCashRegisters.Subscribe(OrderSplit));

                // The fiscal cheque reuses the precheque logic. BillChequePrinting recomputes the
                // write-off and saves storage, and its footer document is printed after the
                // cheque.
                subscriptions.Push(PluginContext.Notifications.CashChequePrinting.Subscribe((Guid orderId) =>
                {
                    _logger.Info($"CashChequePrinting. Order: {orderId}", "CashChequePrinting");
                    ShortenedChequeExtensions result = new ShortenedChequeExtensions();
                    result.AfterCheque = this.BillChequePrinting(orderId).AfterFooter;
                    return result;
                }));

                // The three observers are this class's OnNext overloads. Closed orders trigger
                // SendCheque, changed open orders start the debounce, and screen changes update
                // the on-screen guest panel.
                subscriptions.Push(PluginContext.Notifications.OrderChanged.Subscribe(this));
                subscriptions.Push(PluginContext.Notifications.DeliveryOrderChanged.Subscribe(this));
                subscriptions.Push(PluginContext.Notifications.ScreenChanged.Subscribe(this));



                // A storno cancels the purchase at the service; closing the session drops all
                // stored state.
                subscriptions.Push(PluginContext.Notifications.OrderStorned.Subscribe(OrderStorning));
                
                subscriptions.Push(PluginContext.Notifications.CafeSessionClosing.Subscribe(CafeSessionClosing));
                // The same ButtonClick serves the order screen and the delivery screen; the
                // delivery overload drops its extra payment data.
                subscriptions.Push(PluginContext.Operations.AddButtonToOrderEditScreen("DrabeTor", ButtonClick));

                subscriptions.Push(PluginContext.Operations.AddButtonToPluginsMenu(Ui.UploadMenu, MenuButtonClick));


                // Vector path data passed unchanged as the icon of the delivery order button.
                string delivery_icon = @"M501.651 290.245V393.565L892.661 166.742C895.224 165.236 897.636 164.332 900.047 163.429C928.386 151.53 950.393 166.441 950.393 200.178C950.393 236.777 924.467 283.618 892.511 301.842L501.5 526.406V632.588L892.511 405.765C895.073 404.259 897.485 403.355 899.897 402.301C928.235 390.402 950.243 405.313 950.243 439.05C950.243 475.649 924.316 522.49 892.36 540.714L501.35 765.278V869.051L1003 579.572V0.766602L501.35 289.793V290.245H501.651Z M445.254 396.464C445.104 394.507 444.803 392.55 444.652 390.594C444.2 385.477 443.448 380.36 442.695 375.242C442.394 373.436 442.093 371.63 441.791 369.824C439.382 355.827 435.92 341.981 431.553 328.586C431.252 327.683 430.951 326.78 430.65 326.028C428.542 319.706 426.283 313.536 423.874 307.516C423.573 306.914 423.423 306.161 423.122 305.559C414.69 284.79 404.151 265.525 392.256 248.518C375.694 225.039 356.422 206.226 335.795 194.939L0.791016 1.8418V104.787L247.263 247.314L310.651 283.886C342.57 302.097 368.467 348.904 368.467 385.477C368.467 419.19 346.485 434.09 318.179 422.2L0.941583 238.886V343.637L335.945 536.733C343.624 540.797 351.002 543.807 358.229 545.463C369.069 548.021 379.308 548.021 388.643 545.613C423.122 536.884 446.459 478.187 446.459 416.631C446.459 409.858 446.158 403.236 445.556 396.313";
                subscriptions.Push(PluginContext.Operations.AddButtonToDeliveryOrderEditScreen("DrabeTor", true, true, ButtonClick, delivery_icon));
                subscriptions.Push(PluginContext.Operations.AddButtonToPluginsMenu(Ui.ClientInfo, ShowInfo));

                // Each LoyaltyExchange operation takes a JSON request in Item1 and returns a
                // string. Status, Payment, Checkin and Checkout turn failures into an error object
                // or null rather than throwing.
                subscriptions.Push(PluginContext.Operations.RegisterExternalOperation<string, string>("LoyaltyExchange", "LoyaltySettings", LoyaltySettings));
                subscriptions.Push(PluginContext.Operations.RegisterExternalOperation<string, string>("LoyaltyExchange", "Checkin", Checkin));
                subscriptions.Push(PluginContext.Operations.RegisterExternalOperation<string, string>("LoyaltyExchange", "LoyaltyStatus", Status));
                subscriptions.Push(PluginContext.Operations.RegisterExternalOperation<string, string>("LoyaltyExchange", "Payment", Payment));
                subscriptions.Push(PluginContext.Operations.RegisterExternalOperation<string, string>("LoyaltyExchange", "Sms", Sms));
                subscriptions.Push(PluginContext.Operations.RegisterExternalOperation<string, string>("LoyaltyExchange", "Checkout", Checkout));
                // Sync replaces the stored item for an order with one sent by the caller. The old
                // item is removed, the received one is added and saved, so no field of the old
                // item survives.
                subscriptions.Push(PluginContext.Operations.RegisterExternalOperation<string, string>(Assembly.GetExecutingAssembly().GetName().Name, "Sync", a =>
                {
                    _logger.Info($"Got data from {a.Item4}: {a.Item1}");
                    var data =
                            JsonConvert.DeserializeObject<StorageItem>(a.Item1);

                    // Removing first means the received item replaces the old one instead of
                    // sitting beside it.
                    Storage.RemoveData(data.orderId);
                    Storage.AddData(data, false);
                    Storage.Save(data.orderId, false);

                    return "";
                }));

                if (Settings.Default.use_iikowaiter)
                {
                    // Each request is passed to Server_ProcessRequest; the listening port comes
                    // from server_port.
                    server = new HttpServer(20);
                    server.ProcessRequest += new Action<HttpListenerContext>(Server_ProcessRequest);
                    server.Start(Settings.Default.server_port);
                }
                // Logged only when the main payment type is active in the host.
                if (Main != null)
                {
                    _logger.Info($"{Main.Name} ({Main.Id})", ".ctor");
                }

                // System.Threading.Timer runs these callbacks on thread-pool threads, not on the
                // UI dispatcher.
                if (Settings.Default.use_offline_sending)
                {
                    offline_sending_timer = new Timer(new TimerCallback(send_unprocessed), null, TimeSpan.FromSeconds(60), TimeSpan.FromSeconds(60));
                }
                if (Settings.Default.upload_menu)
                {
                    upload_menu_timer = new Timer(new TimerCallback(menu_upload), null, TimeSpan.FromSeconds(60), TimeSpan.FromSeconds(60));
                    // upload_menu_time becomes a regex by replacing '*' with '.', so '**:00' turns
                    // into '..:00' and matches every full hour. Match is not anchored, so a
                    // pattern shorter than HH:mm can also match inside the time.
                    menu_time_regex = new System.Text.RegularExpressions.Regex(Settings.Default.upload_menu_time.Replace("*", "."));
                }

                // Subscribed only when payment types are to be moved, so that the main bonus
                // payment can be put back after the others.
                if (Settings.Default.move_payment_types)
                {
                    subscriptions.Push(PluginContext.Notifications.PaymentScreenUpdated.Subscribe(PaymentScreenUpdated));
                }
            }
            catch (LicenseRestrictionException le)
            {
                _logger.Warn("License restriction", le, ".ctor");
                PluginContext.Shutdown("Not inited");
            }
            catch (PaymentSystemRegistrationException pe)
            {
                _logger.Warn("Payment system wasn't registered", pe, ".ctor");
                PluginContext.Shutdown("Not inited");
            }
        }

        /// <summary>
        /// When the main bonus payment is present but is not the last item on the payment screen,
        /// this schedules payment_screen_updated_callback one second later instead of editing the
        /// screen inside the notification. The previous timer is disposed first, so rapid updates
        /// leave a single pending callback. Its period of 1000 seconds makes it run effectively
        /// once.
        /// </summary>
        private void PaymentScreenUpdated((IPaymentScreenUpdatedContext paymentScreen, IViewManager notifier) ctx)
        {
            try
            {
                PluginContext.Log.Info("PaymentScreenUpdated");

                var premium_payment_item = ctx.paymentScreen.Payments.FirstOrDefault(x => x.Type.Id == Main.Id);
            if (premium_payment_item != null)
            {
                    PluginContext.Log.Info("premium_payment_item exists");
                    var index = ctx.paymentScreen.Payments.ToList().IndexOf(premium_payment_item);
                    PluginContext.Log.Info($"Index {index}, count = {ctx.paymentScreen.Payments.Count}");
                    // Example: payments [bonus, cash] give index 0 against a count of 2, so the
                    // reorder is scheduled. Payments [cash, bonus] give index 1, which equals
                    // count − 1, so nothing happens.
                    if (index != ctx.paymentScreen.Payments.Count - 1)
                {
                        PluginContext.Log.Info("Start timer");
                        payment_screen_timer?.Change(TimeSpan.FromSeconds(1000), TimeSpan.FromSeconds(1000));
                        payment_screen_timer?.Dispose();
                        payment_screen_timer = new Timer(new TimerCallback(payment_screen_updated_callback), null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1000));
                    }
                }
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
            }
        }

        /// <summary>
        /// Runs on a timer thread and edits the current payment screen. Both plugin items are
        /// deleted, then the discount item and the main item are added again with their earlier
        /// sums and limits. Missing limits become 0 and the order's ResultSum.
        /// </summary>
        private void payment_screen_updated_callback(object state)
        {
            try
            {
                PluginContext.Log.Info("payment_screen_updated_callback");

                PluginContext.Operations.TryEditCurrentPaymentScreen((ctx) =>
            {
                try
                {
                        var premium_payment_item = ctx.Item2.Payments.FirstOrDefault(x => x.Type.Id == Main.Id);
                        var discount_payment_item = ctx.Item2.Payments.FirstOrDefault(x => x.Type.Id == DiscountType?.Id);
                        ctx.Item3.DeletePaymentItem(premium_payment_item, ctx.Item1, PluginContext.Operations.AuthenticateByPin(Pin));
                        if (discount_payment_item != null)
                        {
                            ctx.Item3.DeletePaymentItem(discount_payment_item, PluginContext.Operations.GetOrderById(ctx.Item1.Id),
                            PluginContext.Operations.AuthenticateByPin(Pin));
                            // The discount item goes back first, and the main bonus item is added
                            // after it.
                            Helper.SetType(DiscountType, ctx.Item1.Id, discount_payment_item.Sum, discount_payment_item.MinSum ?? 0,
                            discount_payment_item.MaxSum ?? ctx.Item1.ResultSum, ctx.Item3, 3);
                        }
                        Helper.SetType(Main, ctx.Item1.Id, premium_payment_item.Sum, premium_payment_item.MinSum ?? 0,
                        premium_payment_item.MaxSum ?? ctx.Item1.ResultSum, ctx.Item3, 3);
                    }
                    catch (Exception e)
                    {
                        PluginContext.Log.Error(e.ToString());
                    }
                    // The edit needs no result.
                    return null;
                });
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
            }
        }

        /// <summary>
        /// Writes nearly every setting in one line at start-up. The token is shown only as
        /// &lt;empty&gt; or &lt;hidden&gt;, and key_value is not printed at all. Errors here are
        /// logged and never stop the constructor.
        /// </summary>
        void LogSettings()
        {
            try
            {
                _logger.Info("Current settings: " +
                $"{nameof(Settings.Default.NotifyTime)} = {Settings.Default.NotifyTime}, " +
                $"{nameof(Settings.Default.BlockWithdraw)} = {Settings.Default.BlockWithdraw}, " +
                $"{nameof(Settings.Default.HideButtonOnPrecheque)} = {Settings.Default.HideButtonOnPrecheque}, " +
                $"{nameof(Settings.Default.HidePluginOnPrecheque)} = {Settings.Default.HidePluginOnPrecheque}, " +
                $"{nameof(Settings.Default.ShowPromocode)} = {Settings.Default.ShowPromocode}, " +
                $"{nameof(Settings.Default.Https)} = {Settings.Default.Https}, " +
                $"{nameof(Settings.Default.RequestTimeout)} = {Settings.Default.RequestTimeout}, " +
                $"ApiPath = {Settings.Default.ApiPath}, PrechequeText = {Settings.Default.PrechequeText}, ChangeGroups = {Settings.Default.ChangeGroups}, " +
                $"{nameof(Settings.Default.SendAllPayments)} = {Settings.Default.SendAllPayments}, " +
                $"{nameof(Settings.Default.server_port)} = {Settings.Default.server_port}, " +
                $"{nameof(Settings.Default.manual_input_identificator)} = {Settings.Default.manual_input_identificator}, " +
                $"legal_mapping = {string.Join(" | ", Settings.Default.legal_mapping?.Cast<string>() ?? Enumerable.Empty<string>())}, " +
                $"discount_type = {Settings.Default.discount_type}, " +
                $"{nameof(Settings.Default.use_iiko_discounts)} = {Settings.Default.use_iiko_discounts}, " +
                $"{nameof(Settings.Default.use_point_of_sale)} = {Settings.Default.use_point_of_sale}, " +
                $"{nameof(Settings.Default.use_offline_sending)} = {Settings.Default.use_offline_sending}, " +
                $"{nameof(Settings.Default.use_sale_channel)} = {Settings.Default.use_sale_channel}, " +
                $"{nameof(Settings.Default.use_iikowaiter)} = {Settings.Default.use_iikowaiter}, " +
                $"display_user = {Settings.Default.display_user}, display_points = {Settings.Default.display_points}, display_question = {Settings.Default.display_question}, display_url = {Settings.Default.display_url}, display_border = {Settings.Default.display_border}, " +
                $"{nameof(Settings.Default.display_enabled)} = {Settings.Default.display_enabled}, " +
                $"proxy_server = {Settings.Default.proxy_server}, " +
                $"{nameof(Settings.Default.proxy_port)} = {Settings.Default.proxy_port}, " +
                $"{nameof(Settings.Default.send_tags)} = {Settings.Default.send_tags}, " +
                $"{nameof(Settings.Default.show_add_client_on_navigate_to_cash)} = {Settings.Default.show_add_client_on_navigate_to_cash}, " +
                $"{nameof(Settings.Default.logout_timeout)} = {Settings.Default.logout_timeout}, " +
                $"{nameof(Settings.Default.process_order_comments)} = {Settings.Default.process_order_comments}, " +
                $"display_discount = {Settings.Default.display_discount}, transport_external_key = {Settings.Default.transport_external_key}, " +
                $"display_write_off_available = {Settings.Default.display_write_off_available}, " +
                $"{nameof(Settings.Default.manual_input_promocode)} = {Settings.Default.manual_input_promocode}, " +
                $"{nameof(Settings.Default.upload_menu)} = {Settings.Default.upload_menu}, " +
                $"upload_menu_time = {Settings.Default.upload_menu_time}, s3_url = {Settings.Default.s3_url}, bucket_name = {Settings.Default.bucket_name}, " +
                $"{nameof(Settings.Default.loyalty_without_client)} = {Settings.Default.loyalty_without_client}, " +
                $"language = {Settings.Default.language}, " +
                $"{nameof(Settings.Default.kiosk_mode)} = {Settings.Default.kiosk_mode}," +
                $"Token = {(string.IsNullOrEmpty(Settings.Default.Token) ? "<empty>" : "<hidden>")}",
                nameof(LogSettings));
            }
            catch (Exception e)
            {
                _logger.Error("Error on log settings", e, nameof(LogSettings));
            }
        }


        /// <summary>
        /// Built in the constructor only when menu upload is enabled. Otherwise it stays null, and
        /// only a manual upload runs.
        /// </summary>
        Regex menu_time_regex;
        /// <summary>
        /// Timer ticks pass a null state and upload only when the current HH:mm matches
        /// menu_time_regex. The menu button passes true, and any non-null state uploads at once.
        /// Example: with '..:00', a tick at 14:00 uploads and a tick at 14:01 does not.
        /// </summary>
        void menu_upload(object state)
        {
            try
            {
                var time_now = (DateTime.Now).ToString("HH:mm");
                if (state != null || (menu_time_regex?.Match(time_now).Success ?? false))
                {
                    _logger.Info($"Time {time_now} matches regex {Settings.Default.upload_menu_time}", nameof(menu_upload));
                    // The endpoint comes from s3_url; credentials are supplied for each upload in
                    // SendFile.
                    AmazonS3Config configsS3 = new AmazonS3Config { ServiceURL = Properties.Settings.Default.s3_url };

                    
                    // Both files are written to disk first, and the uploads then read them back by
                    // path.
                    var (menu_path, stoplist_path) = GenerateMenuFiles();
                    _logger.Info($"Upload files {menu_path}, {stoplist_path}", nameof(menu_upload));
                    SendFile(configsS3, menu_path);
                    SendFile(configsS3, stoplist_path);

                }
            }
            catch(Exception e)
            {
                _logger.Error("Error uploading menu", e, nameof(menu_upload));
            }
        }

        /// <summary>
        /// Uploads one file with its bare file name as the key, so each upload replaces the
        /// previous object for the same restaurant. The client is disposed when the method returns.
        /// Any failure is only logged, so the stop list is still sent after a failed menu upload.
        /// </summary>
        static void SendFile(AmazonS3Config configsS3, string path)
        {
            _logger.Info($"Send file {path}", nameof(SendFile));
            using var s3 = new AmazonS3Client(Settings.Default.key_name, Settings.Default.key_value, configsS3);
            try
            {
                string bucket_name = Properties.Settings.Default.bucket_name;
                string keyName = Properties.Settings.Default.key_name;
                PutObjectRequest request = new PutObjectRequest
                {
                    BucketName = bucket_name,
                    Key = Path.GetFileName(path),
                    FilePath = path
                };
                // Both timeouts cap a single put at 15 seconds. Reading .Result blocks the calling
                // thread until the put ends.
                request.Timeout = TimeSpan.FromSeconds(15);
                request.ReadWriteTimeout = TimeSpan.FromSeconds(15);

                var response = s3.PutObjectAsync(request).Result;
                _logger.Info($"Successfully uploaded {keyName} to {bucket_name}. ETag: {response.ETag}", nameof(SendFile));
            }
            catch (AmazonS3Exception ex)
            {
               _logger.Error($"Error uploading file to S3", ex, nameof(SendFile));
            }
            catch(Exception ex)
            {
                _logger.Error($"Error uploading file to S3", ex, nameof(SendFile));
            }
        }

        /// <summary>
        /// Any non-null state forces the upload regardless of the configured time; it runs on the
        /// caller's thread.
        /// </summary>
        private void MenuButtonClick((IViewManager viewManager, IReceiptPrinter receiptPrinter) tuple)
        {
            menu_upload(true);
        }

        (string, string) GenerateMenuFiles()
        {
            // Returns the menu path first and the stop-list path second. Both file names start
            // with the restaurant's CrmId, live in the plugin's data directory and are overwritten
            // on every run.
            HierarchicalMenu menu = PluginContext.Operations.GetHierarchicalMenu();
            var stoplist = PluginContext.Operations.GetStopListProductsRemainingAmounts();
            // The root call passes a null group together with the top-level groups and products,
            // and GetMenu recurses from there.
            var json = GetMenu(null, menu.ProductGroups, menu.Products);
            var restaurant = PluginContext.Operations.GetHostRestaurant();
            var menu_path = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), $"{restaurant.CrmId}_menu.json");
            var stoplist_path = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), $"{restaurant.CrmId}_stoplist.json");
            _logger.Info(menu_path, nameof(GenerateMenuFiles));
            // ReferenceLoopHandling.Ignore skips any reference back to an object already being
            // written instead of throwing, since host objects are serialized as they are.
            File.WriteAllText(menu_path, JsonConvert.SerializeObject(json, new JsonSerializerSettings
            {
                ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
                Formatting = Newtonsoft.Json.Formatting.Indented
     
            }));

            // Each stop-list entry becomes product, size and remaining amount, with the product
            // and size objects serialized whole.
            File.WriteAllText(stoplist_path, JsonConvert.SerializeObject(stoplist.Select(x => new { product=x.Key.Product, size = x.Key.ProductSize, remainings = x.Value }), new JsonSerializerSettings
            {
                ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
                Formatting = Newtonsoft.Json.Formatting.Indented

            }));

            return (menu_path, stoplist_path);
        }

        /// <summary>
        /// Builds one node of the menu tree: the group, its qualifying products, and a child node
        /// for every group in productGroups. It recurses until a group has no children. Only active
        /// dishes included in at least one menu section are listed. Each carries its own and its
        /// template's modifiers, its disabled sizes, and the enabled sizes of its scale priced at
        /// the current moment. child_groups is a list held by the anonymous object, so children can
        /// be added after the object is created.
        /// </summary>
        object GetMenu(IProductGroup group, IReadOnlyList<IProductGroup> productGroups, IReadOnlyList<IProduct> products)
        {
            var result = new
            {
                group,
                products = products.Where(x => x.IsActive && x.GetIncludedInMenuSections().Count > 0 && x.Type == ProductType.Dish).Select(x => new
                {
                    product = x,
                    group_modifiers = x.GetGroupModifiers(null).ToList().Concat(x.Template?.GetSplittableGroupModifiers(null).ToList() ?? new List<IGroupModifier>()),
                    simple_modifiers = x.GetSimpleModifiers(null).ToList().Concat(x.Template?.GetCommonSimpleModifiers(null)?.ToList() ?? new List<ISimpleModifier>()).Concat(x.Template?.GetSplittableSimpleModifiers(null).ToList() ?? new List<ISimpleModifier>()).Where(y => y.Product.IsActive && y.Product.GetIncludedInMenuSections().Count > 0),
                    common_group_modifiers = x.Template?.GetCommonGroupModifiers(null)?.ToList() ?? new List<IGroupModifier>(),
                    disabled_sizes = x.GetDisabledSizes(),
                    sizes = x.Scale == null ? null : PluginContext.Operations.GetProductScaleSizes(x.Scale)
                            .Where(size => !PluginContext.Operations.GetDisabledSizesByProduct(x).Any(a => a.Id == size.Id))
                            .Select(size => new { size, price = PluginContext.Operations.GetPrice(x, size, null, DateTime.Now) }),
                }),
                child_groups = new List<object>()
                };

            // Recursion depth follows the group nesting of the host menu. A child group's products
            // come from GetChildProducts, not from the root product list.
            foreach (var child_group in productGroups)
            {
                result.child_groups
                    .Add(
                        GetMenu(child_group,
                            child_group.GetChildGroups(), child_group.GetChildProducts())
                     );
            }


            return result;
        }

    

        /// <summary>
        /// The delivery button handler ignores the delivery payment details and passes the order to
        /// the common ButtonClick.
        /// </summary>
        void ButtonClick((IDeliveryOrder order, IOperationService operationService, IViewManager viewManager, (Guid paymentUid, string name, bool support_preauth, string payment_data) delivery_payment) args)
        {
            ButtonClick((args.order, args.operationService, args.viewManager));
        }

        /// <summary>
        /// Returns the bound guest, their balance and the current write-off limit for the order
        /// named in the JSON request. The write-off is requested again and kept in the item, but
        /// storage is not saved here. Returns null when the order has no stored item, and on any
        /// error.
        /// </summary>
        string Status((string, string, int, Guid) ctx)
        {
            _logger.Info($"Status {ctx.Item1}", nameof(Status));

            try
            {
                var request =
                    JsonConvert
                    .DeserializeObject<LoyaltyCheckinRequest>(ctx.Item1);
                var order = PluginContext.Operations.GetOrderById(request.orderId);
                var legal_name = GetLegalName(order.Id);
                var data = Storage.GetData(order.Id);
                if (data == null)
                {
                    return null;
                }
                var info = data.response;
                var write_off_request = Helper.PrepareWriteOffRequest(PluginContext.Operations.GetOrderById(order.Id), info, null, data, legal_name, null);
                var write_off = API.send(write_off_request, true) as WriteOffRequestResponse;
                data.write_off = write_off;

                return Newtonsoft.Json.JsonConvert.SerializeObject(
                    new
                    {
                        name = info.name,    // ФИО
                        phone = info.phone,    // Телефон
                        birthday = info.birth_date,  // День рождения
                        balance = new { bonus = info.balance, max_to_apply = write_off.write_off_available, sms_confirmation = info.write_off_confirmation_required },
                        discount = write_off.total_discount_drabetor
                    });
            }
            catch (Exception e)
            {
                _logger.Error("Error getting status", e, nameof(Status));
                return null;
            }
        }

        /// <summary>
        /// Errors, including a malformed request, come back as {error: true, error_message} rather
        /// than as an exception.
        /// </summary>
        string Payment((string, string, int, Guid) ctx)
        {
            try
            {
                _logger.Info(ctx.Item1, nameof(Payment));
                var request =
                   JsonConvert
                   .DeserializeObject<LoyaltyCheckinRequest>(ctx.Item1);
                
                return Payment(request);
            }
            catch (Exception ex)
            {
                _logger.Error("Error processing payment", ex, nameof(Payment));
                return (JsonConvert.SerializeObject(new { error = true, error_message = ex.Message }));
            }
        }

        /// <summary>
        /// Sets the bonus amount to pay for an order on behalf of an external caller. The requested
        /// sum is checked against the write-off limit just fetched from the service. It is then
        /// stored as data.write, saved, and fixed as the main payment with min = max = sum.
        /// </summary>
        static string Payment(LoyaltyCheckinRequest request)
        {
            _logger.InfoOrder($"Payment on sum {request.sum}", request.orderId, nameof(Payment));

            var order = PluginContext.Operations.GetOrderById(request.orderId);
            var data = Storage.GetData(order.Id);

            // In kiosk mode a zero or negative sum means no bonus payment: the stored write and
            // the SMS flag are cleared, and the main payment is set to 0.
            if (Properties.Settings.Default.kiosk_mode && request.sum <= 0)
            {
                if (data != null)
                {
                    data.write = 0;
                    data.sms_verified = false;
                    Storage.Save(null, true);
                }

                var result = Helper.SetType(Main, order.Id, 0, 0, 0, PluginContext.Operations, 3);

                if (!string.IsNullOrEmpty(result))
                {
                    return JsonConvert.SerializeObject(new { error = true, error_message = result });
                }
                return JsonConvert.SerializeObject(new { error = false });
            }

            var legal_name = GetLegalName(order.Id);
            // The limit is requested again on each call, so the value kept from check-in is not
            // reused.
            var write_off_request = Helper.PrepareWriteOffRequest(PluginContext.Operations.GetOrderById(order.Id), data.response, null, data, legal_name, null);
            var write_off = API.send(write_off_request, true) as WriteOffRequestResponse;
            data.write_off = write_off;
            // When the guest reply demands SMS confirmation, the code in the request is verified
            // before the sum is accepted.
            if (data.response.write_off_confirmation_required ?? false)
            {
                _logger.InfoOrder($"Check sms", order, nameof(Payment));
                // Example: with write_off_available at 150, a sum of 200 returns an error message
                // formatted with 150, while a sum of 150 passes.
                if (request.sum > data.write_off.write_off_available)
                {
                    return JsonConvert.SerializeObject(new { error = true, error_message = string.Format(Properties.Ui.MaxBonusesToPay, data.write_off.write_off_available) });
                }

                // Reset before verification, so a wrong code leaves the order unconfirmed even if
                // it was confirmed earlier.
                data.sms_verified = false;
                if (API.VerifyConfirmationCode(data.response.phone, request.sms_code))
                {
                    _logger.InfoOrder("Addings sum", order, nameof(Payment));

                    // write is stored and saved before the payment is set, so a failed SetType
                    // still leaves the new sum in storage.
                    data.write = request.sum;
                    data.sms_verified = true;
                    Storage.Save(null, true);
                    var result = Helper.SetType(Main, order.Id, request.sum, request.sum, request.sum, PluginContext.Operations, 3);
                    if (!string.IsNullOrEmpty(result))
                    {
                        return JsonConvert.SerializeObject(new { error = true, error_message = result });
                    }

                    return JsonConvert.SerializeObject(new { error = false });
                }
                else
                {
                    return JsonConvert.SerializeObject(new { error = true, error_message = Properties.Ui.WrongSmsCodeShort });
                }


            }
            else
            {
                _logger.InfoOrder("Addings sum", order, nameof(Payment));
                if (request.sum > data.write_off.write_off_available)
                {
                    return JsonConvert.SerializeObject(new { error = true, error_message = string.Format(Properties.Ui.MaxBonusesToPay, data.write_off.write_off_available) });
                }
                data.write = request.sum;
                Storage.Save(null, true);
                var result = Helper.SetType(Main, order.Id, request.sum, request.sum, request.sum, PluginContext.Operations, 3);
                if (!string.IsNullOrEmpty(result))
                {
                    return JsonConvert.SerializeObject(new { error = true, error_message = result });
                }

                return JsonConvert.SerializeObject(new { error = false });
            }
        }

        /// <summary>
        /// Asks the service to send a confirmation code to the phone of the guest bound to the
        /// order. The result is always an empty string.
        /// </summary>
        string Sms((string, string, int, Guid) ctx)
        {
            var request =
                 JsonConvert
                 .DeserializeObject<LoyaltyCheckinRequest>(ctx.Item1);
            var order = PluginContext.Operations.GetOrderById(request.orderId);
            var data = Storage.GetData(order.Id);

            API.SendConfirmationCode(data.response.phone, false);

            return "";
        }


        /// <summary>
        /// Wraps Checkout(request) with the same JSON error handling that Checkin uses.
        /// </summary>
        string Checkout((string, string, int, Guid) ctx)
        {
            _logger.Info($"Checkout {ctx.Item1}", nameof(Checkout));
            try
            {
                var request =
                JsonConvert
                .DeserializeObject<LoyaltyCheckinRequest>(ctx.Item1);

                return JsonConvert.SerializeObject(Checkout(request));
            }
            catch (Exception ex)
            {
                _logger.Error("Error processing checkout", ex, nameof(Checkout));
                return (JsonConvert.SerializeObject(new { error = true, error_message = ex.Message }));
            }
        }

        /// <summary>
        /// Unbinds the guest by dropping the order's stored item; the host order, its client and
        /// its discounts are left as they are. A JSON "null" request deserializes to null and gets
        /// invalid_request.
        /// </summary>
        static CheckinResponse Checkout(LoyaltyCheckinRequest request)
        {
            if (request == null)
            {
                return new CheckinResponse() { error = true, error_message = "invalid_request" };
            }

            Storage.RemoveData(request.orderId);
            return new CheckinResponse() { error = false, discount = 0 };
        }

        string Checkin((string, string, int, Guid) ctx)
        {
            _logger.Info($"Checkin {ctx.Item1}", nameof(Checkin));
            try
            {
                var request =
                    JsonConvert
                    .DeserializeObject<LoyaltyCheckinRequest>(ctx.Item1);

                return JsonConvert.SerializeObject(Checkin(request));
            }
            catch (Exception ex)
            {
                _logger.Error("Error processing checkin", ex, nameof(Checkin));
                return (JsonConvert.SerializeObject(new { error = true, error_message = ex.Message }));
            }
        }

        /// <summary>
        /// Binds a guest to an order from the number in the request; no view manager is passed to
        /// the lookup. The stored item is updated or created with fixed_write_off_value set, so
        /// later navigation to payment keeps the sum chosen through Payment. The client is added to
        /// the order, the on-screen panel is updated, and the discount from the service is applied
        /// as a fixed sum.
        /// </summary>
        static CheckinResponse Checkin(LoyaltyCheckinRequest request)
        {
            _logger.Info($"Checkin {JsonConvert.SerializeObject(request)}", nameof(Checkin));
            var order = PluginContext.Operations.GetOrderById(request.orderId);
            var identifier = request.number;


            // identifier is passed by ref, and the value left in it after the lookup is what gets
            // stored for a new item.
            var info = Helper.GetCardExec(null, request.orderId, null, order?.Waiter?.Name ?? order?.Cashier?.Name ?? "-", ref identifier, false);


            // A failed lookup returns ClientNotFoundShort without touching storage.
            if (info == null || !info.success)
            {
                return new CheckinResponse() { error = true, error_message = Properties.Ui.ClientNotFoundShort };
            }
            var legal_name = GetLegalName(order.Id);
            var data = Storage.GetData(order.Id);
            if (data != null)
            {
                data.response = info;
                data.sale_channel = request.sale_channel;
                data.fixed_write_off_value = true;
                data.promocode = request.promocode;
            }
            else
            {
                data = new StorageItem() { response = info, orderId = order.Id, legal_name = legal_name, identifier = identifier, sale_channel = request.sale_channel, fixed_write_off_value = true, promocode = request.promocode };
                Storage.AddData(data, true);
            }

            Helper.AddClient(order.Id, data, info, null);


            ToggleUserPoints(data);

            var write_off_request = Helper.PrepareWriteOffRequest(PluginContext.Operations.GetOrderById(order.Id), info, null, data, legal_name, null);
            // Set after PrepareWriteOffRequest, so the request always carries the promocode from
            // this check-in.
            write_off_request.promocode = request.promocode;
            var response = API.send(write_off_request, true) as WriteOffRequestResponse;
            // min, max and sum all equal the discount from the service, so the discount type is
            // fixed at that amount.
            Helper.SetType(Discount, order.Id, response.total_discount_drabetor, response.total_discount_drabetor, response.total_discount_drabetor, PluginContext.Operations);
            data.write_off = response;
            data.sale_channel = request.sale_channel;
            return new CheckinResponse()
            { client = new { surname = info.surname, name = info.name, birthday = info.birth_date, phone = info.phone }, balance = new { bonus = info.balance, max_to_apply = response.write_off_available, sms_confirmation = info.write_off_confirmation_required }, discount = response.total_discount_drabetor };
        }










        /// <summary>
        /// Tells the external caller how guests can be identified: by phone when
        /// manual_input_identificator is set, and always by card.
        /// </summary>
        string LoyaltySettings((string, string, int, Guid) arg)
        {
            return JsonConvert.SerializeObject(new
            {
                phone = Settings.Default.manual_input_identificator,
                card = true,
                loyalty_name = "DrabeTor"
            });
        }

        /// <summary>
        /// The debounce tick for OnNext. It does nothing unless a screen with an order is current
        /// and the last change is at least one second old. Example: a change at t = 0.3 s stamps
        /// order_changed_time. The tick at t = 0.8 s sees 0.5 s and waits; the tick at t = 1.8 s
        /// sees 1.5 s and runs. order_changed_time is then set to MaxValue, so later ticks return
        /// until the next change.
        /// </summary>
        void order_changed(object state)
        {
            try
            {
                if (!(screen is IScreenWithOrder order_changed_screen))
                {
                    return;
                }

                // DateTime.MaxValue marks that no change is pending.
                if (order_changed_time > DateTime.Now)
                {
                    return;
                }

                if (DateTime.Now.Subtract(order_changed_time) < TimeSpan.FromSeconds(1))
                {
                    return;
                }

                try
                {
                    // Cleared before the edit, so a change arriving during it schedules a fresh
                    // run instead of being lost.
                    order_changed_time = DateTime.MaxValue;
                    _logger.InfoOrder("Order changed", order_changed_screen.Order, "order_changed");

                    // The recalculation runs inside TryEditCurrentOrder with its order, operation
                    // service and view manager, but with no point of sale and no print context.
                    PluginContext.Operations.TryEditCurrentOrder((ctx) =>
                {
                        _logger.InfoOrder("Try edit current order", ctx.Item1, nameof(order_changed));
                        NavigateToPaymentScreen((ctx.Item1, null, ctx.Item2, ctx.Item3, null));
                    });
                }
                catch (Exception e)
                {
                    _logger.ErrorOrder("Error on order changed", order_changed_screen.Order, e, nameof(order_changed));
                }
            }
            catch (Exception e)
            {
                _logger.Error("Error on order changed", e, nameof(order_changed));
            }
        }

        /// <summary>
        /// Replaces the plugin's discount on an order with a flexible sum. Returns an empty string
        /// when the first applied discount is already this type with this sum. Returns a message
        /// when the order is billed or an operation fails, and null on success. A sum of 0 or less
        /// clears the existing discount and adds none.
        /// </summary>
        public static string SetDiscount(decimal discount_sum, IOrder order, IOperationService os)
        {
            _logger.InfoOrder("Discounts: " + Newtonsoft.Json.JsonConvert.SerializeObject(order.AppliedDiscounts, new JsonSerializerSettings()
            {
                ReferenceLoopHandling = ReferenceLoopHandling.Ignore
            }), order, nameof(SetDiscount));
            var applied_discount = order
                    .AppliedDiscounts
                    .FirstOrDefault();
            // Only the first applied discount is compared, so any other discount placed before
            // ours forces a clear and a re-add.
            if (applied_discount != null && applied_discount.Discount.DiscountType.Id == Discount.Id && applied_discount.DiscountSum == discount_sum)
            {
                _logger.InfoOrder("Discount already exists", order, nameof(SetDiscount));
                return "";
            }
            if (order.Status == OrderStatus.Bill)
            {
                _logger.InfoOrder("Order is billed, cannot set discount", order, nameof(SetDiscount));
                return "Order is billed, cannot apply discount";
            }
            var clearResult = ClearDiscount(os, order);
            if (!string.IsNullOrEmpty(clearResult))
            {
                _logger.InfoOrder("ClearDiscount error: " + clearResult, order, nameof(SetDiscount));
                return clearResult;
            }

            // ValidateReserve may change the order, so the order it returns is used from here on.
            order = ValidateReserve(os, order);

            _logger.InfoOrder("SetDiscount sum: " + discount_sum, order, nameof(SetDiscount));

            _logger.InfoOrder("DiscountType: " + Discount?.Name, order, nameof(SetDiscount));

            try
            {
                if (discount_sum > 0)
                {



                    // The order is read again by id, so the discount is added to the state left
                    // after ClearDiscount and ValidateReserve.
                    os.AddFlexibleSumDiscount(discount_sum,
                    Discount,
                         PluginContext.Operations.GetOrderById(order.Id),
                         os.AuthenticateByPin(Pin));


                }
                return null;
            }
            catch (EntityUsingException e)
            {
                _logger.ErrorOrder("Error setting discount", order, e, nameof(SetDiscount));
                return e.Message;
            }
            catch (Exception e)
            {
                _logger.ErrorOrder("Error setting discount", order, e, nameof(SetDiscount));
                return e.Message;
            }
        }

        /// <summary>
        /// For an order tied to a reserve, sets the reserve's guest count to the number of guests
        /// on the order, then sets the order's estimated guest count to match the reserve. Example:
        /// a reserve for 4 and an order with 2 guests give a reserve of 2, an estimate of 2, and a
        /// reloaded order. Orders without a reserve, or whose reserve is not found, are returned
        /// unchanged.
        /// </summary>
        private static IOrder ValidateReserve(IOperationService os, IOrder order)
        {
            if (!order.ReserveId.HasValue)
            {
                return order;
            }

            var reserve = PluginContext.Operations.GetReserveById(order.ReserveId.Value);
            if (reserve == null)
            {
                return order;
            }
            _logger.InfoOrder(
                $"Order guests count: {order.Guests.Count}, reserver guest count: {reserve.GuestsCount}", order,
                nameof(ValidateReserve));
            if (reserve.GuestsCount != order.Guests.Count)
            {
                os.ChangeReserveGuestsCount(order.Guests.Count,
                    reserve,
                    os.AuthenticateByPin(Pin));
                // The reserve is read again, so the estimated count comes from its updated value.
                os.ChangeEstimatedOrderGuestsCount(PluginContext.Operations.GetReserveById(order.ReserveId.Value).GuestsCount,
                    PluginContext.Operations.GetOrderById(order.Id),
                    os.AuthenticateByPin(Pin));

                order = PluginContext.Operations.GetOrderById(order.Id);
            }

            return order;
        }

        /// <summary>
        /// Removes the plugin's discount from an order. The order is reloaded first, and billed or
        /// closed orders are refused with a message. Returns null when there is nothing to remove
        /// or when removal succeeds, and the exception message on failure.
        /// </summary>
        internal static string ClearDiscount(IOperationService os, IOrder order)
        {
            try
            {
                order = PluginContext.Operations.GetOrderById(order.Id);
                if (order.Status == OrderStatus.Bill || order.Status == OrderStatus.Closed)
                {
                    _logger.InfoOrder("Order is closed or billed, cannot clear discount", order, nameof(ClearDiscount));
                    return "Order is closed or billed, cannot clear discount";
                }

                _logger.InfoOrder("ClearDiscount", order, nameof(ClearDiscount));
                var discount = order
                    .AppliedDiscounts
                    .FirstOrDefault(a => a.Discount.DiscountType.Id == Discount.Id);
                if (discount?.Discount != null)
                {
                    var payment_item = order
                    .AppliedDiscounts
                    .FirstOrDefault(p => p.Discount != null && p.Discount.DiscountType.Id == Discount.Id)
                    .Discount?
                    .DiscountPaymentItem;
                    // A discount payment item, if there is one, is unprocessed before the discount
                    // itself is deleted.
                    if (payment_item != null)
                    {
                        _logger.InfoOrder("Unprocessing payment for discount", order, nameof(ClearDiscount));
                        // Each operation reads the order by id again, so it works on the order as
                        // the previous step left it.
                        os.UnprocessPayment(PluginContext.Operations.GetOrderById(order.Id), payment_item, os.AuthenticateByPin(Pin));
                    }
                    os.DeleteDiscount(order
                        .AppliedDiscounts
                        .FirstOrDefault(a => a.Discount.DiscountType.Id == Discount.Id)?
                        .Discount, PluginContext.Operations.GetOrderById(order.Id), os.AuthenticateByPin(Pin));
                }

                return null;
            }
            catch (Exception e)
            {
                _logger.ErrorOrder("Error clearing discount", order, e, nameof(ClearDiscount));
                return e.Message;
            }
        }

        /// <summary>
        /// Maps the order's point of sale to a legal entity through legal_mapping, where each entry
        /// is "pos name|legal name". Example: the entry "Hall 1|Entity A" and a point of sale named
        /// "Hall 1" give "Entity A". Only New and Bill orders are mapped. Other statuses, unmatched
        /// names and errors, including a missing mapping list, give null.
        /// </summary>
        public static string GetLegalName(Guid order)
        {
            string result = null;
            try
            {
                if (PluginContext.Operations.GetOrderById(order).Status != OrderStatus.New &&
                PluginContext.Operations.GetOrderById(order).Status != OrderStatus.Bill)
                {
                    return null;
                }
                // The point of sale is the one the host reports for splitting the order before
                // payment.
                var pos = PluginContext.Operations.NeedToSplitOrderBeforePayment(PluginContext.Operations.GetOrderById(order)).PointOfSale?.Name;
                _logger.Info("Pos name: " + pos, nameof(GetLegalName));
                foreach (var legal_name in Settings.Default.legal_mapping)
                {
                    // The first matching entry wins, so later entries for the same name are never
                    // used.
                    if (legal_name.Split('|')[0] == pos)
                    {
                        result = legal_name.Split('|')[1];
                        _logger.Info("Legal_name" + result, nameof(GetLegalName));
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Error("Error getting legal name", e, nameof(GetLegalName));
            }

            return result;
        }

        /// <summary>
        /// The same mapping for an order object already at hand, without reading it again.
        /// </summary>
        public static string GetLegalName(IOrder order)
        {
            string result = null;
            try
            {
                if (order.Status != OrderStatus.New &&
                    order.Status != OrderStatus.Bill)
                {
                    return null;
                }
                var pos = PluginContext.Operations.NeedToSplitOrderBeforePayment(order).PointOfSale?.Name;
                _logger.Info("Pos name: " + pos, nameof(GetLegalName));
                foreach (var legal_name in Settings.Default.legal_mapping)
                {
                    if (legal_name.Split('|')[0] == pos)
                    {
                        result = legal_name.Split('|')[1];
                        _logger.Info("Legal_name" + result, nameof(GetLegalName));
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Error("Error getting legal name", e, nameof(GetLegalName));
            }
            return result;
        }


        /// <summary>
        /// The same mapping for a known point of sale; a null point of sale gives null.
        /// </summary>
        public static string GetLegalName(IPointOfSale pos)
        {
            if (pos == null)
            {
                return null;
            }

            string result = null;
            try
            {
                var pos_name = pos.Name;
                _logger.Info("Pos name: " + pos_name, nameof(GetLegalName));
                foreach (var legal_name in Settings.Default.legal_mapping)
                {
                    if (legal_name.Split('|')[0] == pos_name)
                    {
                        result = legal_name.Split('|')[1];
                        _logger.Info("Legal_name" + result, nameof(GetLegalName));
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Error("Error getting legal name", e, nameof(GetLegalName));
            }
            return result;
        }



        /// <summary>
        /// The same mapping keyed by any name, which is matched exactly like a point-of-sale name.
        /// </summary>
        public static string GetLegalName(string kitchen)
        {
            if (kitchen == null)
            {
                return null;
            }

            string result = null;
            try
            {
                var pos_name = kitchen;
                _logger.Info("kitchen name: " + pos_name, nameof(GetLegalName));
                foreach (var legal_name in Settings.Default.legal_mapping)
                {
                    if (legal_name.Split('|')[0] == pos_name)
                    {
                        result = legal_name.Split('|')[1];
                        _logger.Info("Legal_name" + result, nameof(GetLegalName));
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Error("Error getting legal name", e, nameof(GetLegalName));
            }
            return result;
        }

        /// <summary>
        /// A timer callback that retries purchases whose last attempt failed. Only items with
        /// processed == false are resent: null means never attempted, and true means sent or given
        /// up. Each order is tried on its own, so one failure does not stop the rest; SendCheque
        /// takes the shared lock.
        /// </summary>
        void send_unprocessed(object state)
        {
            var data = Storage.GetAllData().Where(a => a.processed == false).ToList();
            _logger.Info("Not processed: " + data.Count, nameof(send_unprocessed));
            foreach (var order in data)
            {
                try
                {
                    OnCashRegisterChequePrinted(order.orderId);
                }
                catch (Exception e)
                {
                    _logger.Error("Error sending cheque", e, nameof(send_unprocessed));
                }
            }
        }

        /// <summary>
        /// Handles requests of the form /orders/{id}/{action}. Example: POST
        /// /orders/&lt;guid&gt;/checkin splits into orders, the guid, and checkin. Any other path
        /// gets 204, and so does any method other than POST, GET and DELETE. An id that is not a
        /// GUID throws on parse and ends in a 500 carrying the exception message.
        /// </summary>
        void Server_ProcessRequest(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;

            try
            {
                _logger.Info("Request: " + request.HttpMethod + " " + request.RawUrl, nameof(Server_ProcessRequest));
                // The server listens on localhost for the waiter app on this machine; callers from
                // elsewhere are refused.
                if (!request.IsLocal)
                {
                    SendAnswer(response, 403, null);
                    return;
                }

                if (request.HttpMethod == "POST" || request.HttpMethod == "GET" || request.HttpMethod == "DELETE")
                {
                    using (var sr = new StreamReader(request.InputStream))
                    {
                        // Slashes at both ends are trimmed, so a trailing slash does not add an
                        // empty part.
                        var path = request.RawUrl.Trim('/');
                        var body = sr.ReadToEnd();
                        _logger.Info("Path: " + path, nameof(Server_ProcessRequest));
                        _logger.Info(body, nameof(Server_ProcessRequest));

                        if (path.StartsWith("orders"))
                        {
                            var splitted = path.Split('/');
                            // Exactly three parts are required; /orders alone, or a longer path,
                            // gets 400.
                            if (splitted.Length != 3)
                            {
                                SendAnswer(response, 400, new { error = Ui.UnknownCommand });
                                return;
                            }
                            var id = splitted[1];
                            var action = splitted[2];
                            _logger.InfoOrder("Action: " + action, Guid.Parse(id), nameof(Server_ProcessRequest));
                            switch (action)
                            {
                                case "checkin":
                                    // POST binds a guest; GET or DELETE on checkin unbinds one.
                                    if (request.HttpMethod == "POST")
                                    {
                                        // Value in the body is the guest identifier, passed to
                                        // BuyerInfo as it is.
                                        var json_data = JsonConvert.DeserializeObject<CheckinRequest>(body);
                                    BuyerInfoResponse card = null;
                                    try
                                        {
                                            card = API.BuyerInfo(json_data.Value);
                                    }
                                    catch (Exception e)
                                        {
                                            _logger.ErrorOrder("Error getting buyer info", Guid.Parse(id), e, nameof(Server_ProcessRequest));
                                            // A missing guest is reported with status 200 and a
                                            // message for the waiter, not with an HTTP error code.
                                            SendAnswer(response, 200, new { WaiterMessage = Ui.GuestNotFound });
                                            return;
                                    }
                                    if (card == null)
                                    {
                                            SendAnswer(response, 200, new { WaiterMessage = Ui.GuestNotFound });
                                            return;
                                    }

                                        var data = new StorageItem()
                                    {
                                        orderId = Guid.Parse(id),
                                        response = card,
                                        identifier = json_data.Value
                                    };
                                        // Linking a host client is best effort: any failure is
                                        // logged, and the check-in continues without one.
                                        try
                                        {
                                            _logger.InfoOrder("AddClient " + card.phone, Guid.Parse(id), nameof(Server_ProcessRequest));
                                            // An existing host client with the guest's phone is
                                            // reused; otherwise one is created with that phone as
                                            // its main number and a default name when the reply
                                            // has none.
                                            IClient client = PluginContext.Operations.TryGetClientByPhone(card.phone, PluginContext.Operations.AuthenticateByPin(Pin));
                                        if (client == null)
                                        {
                                            var name = card.name;
                                                if (string.IsNullOrWhiteSpace(name))
                                            {
                                                    name = Properties.Ui.Guest;
                                            }
                                                client = PluginContext.Operations.CreateClient(Guid.NewGuid(), name, new List<PhoneDto>()
                                            {
                                                new PhoneDto()
                                                {
                                                    IsMain = true,
                                                    PhoneValue = card.phone
                                                }
                                            }, null, DateTime.Now, PluginContext.Operations.AuthenticateByPin(Pin));
                                        }
                                            PluginContext.Operations.AddClientToOrder(PluginContext.Operations.GetOrderById(Guid.Parse(id)), client, PluginContext.Operations.AuthenticateByPin(Pin));
                                        data.client = client.Id;
                                    }
                                        catch (Exception e)
                                        {
                                            _logger.ErrorOrder("Error adding client to order", Guid.Parse(id), e, nameof(Server_ProcessRequest));

                                        }


                                        // No legal name is passed here, unlike the other check-in
                                        // paths.
                                        var write_off_request = Helper.PrepareWriteOffRequest(PluginContext.Operations.GetOrderById(Guid.Parse(id)), card, null, data, null, null);
                                     var write_off = API.send(write_off_request, true) as WriteOffRequestResponse;
                                        data.write_off = write_off;
                                        data.discount = write_off.total_discount_drabetor;
                                     Helper.SetType(Discount, Guid.Parse(id), write_off.total_discount_drabetor, write_off.total_discount_drabetor, write_off.total_discount_drabetor, PluginContext.Operations);
                                        // The item is stored only after the write-off reply and
                                        // the discount are set. The 204 is sent before the screen
                                        // panel is updated.
                                        Storage.AddData(data, true);

                                        SendAnswer(response, 204, null);
                                        ToggleUserPoints(data);
                                }
                                    else
                                    {
                                        // Unbinding removes the stored item first, then the host
                                        // client recorded at check-in.
                                        var data = Storage.GetData(Guid.Parse(id));
                                    Storage.RemoveData(Guid.Parse(id));
                                        if (data != null)
                                        {
                                            PluginContext.Operations.RemoveOrderClient(PluginContext.Operations.GetOrderById(Guid.Parse(id)), PluginContext.Operations.GetClientById(data.client), PluginContext.Operations.AuthenticateByPin(Pin));
                                        }
                                    SendAnswer(response, 204, null);
                                        ToggleUserPoints(null);
                                }
                                break;
                                case "loyalty":
                                {
                                    var data = Storage.GetData(Guid.Parse(id));
                                if (data == null)
                                {
                                    SendAnswer(response, 204, null);
                                }
                                else
                                {
                                        // The wallet shows the guest's bonus balance under a new
                                        // random id on each call; a missing balance is shown as 0.
                                        var write = data.response.balance ?? 0;
                                    SendAnswer(response, 200, new { ProductSKUs = new string[] { }, UserWallets = new List<object>() { new { Id = Guid.NewGuid(), Name = Properties.Ui.Bonuses, Balance = write } } });
                                }
                            }
                            break;

                                case "paymentLimits":


                                {

                                    // Recomputes the write-off from the previous reply, stores it,
                                    // applies the discount again, and returns the bonus sum that
                                    // may be written off. Without a bound guest it returns 204.
                                    var data = Storage.GetData(Guid.Parse(id));
                                    if (data == null)
                                    {
                                        SendAnswer(response, 204, null);
                                    }
                                    else
                                    {
                                        var write_off_request =
                                    Helper.PrepareWriteOffRequest(PluginContext.Operations.GetOrderById(Guid.Parse(id)),
                                    data.response, data.write_off, data, null, null);
                                        var write_off = API.send(write_off_request, true) as WriteOffRequestResponse;

                                        data.write_off = write_off;
                                        data.discount = write_off.total_discount_drabetor;
                                     Helper.SetType(Discount, Guid.Parse(id), write_off.total_discount_drabetor, write_off.total_discount_drabetor, write_off.total_discount_drabetor, PluginContext.Operations);

                                        SendAnswer(response, 200, new { BonusSum = data.write_off.write_off_available });
                                    }
                                }
                                break;
                                default:
                                    SendAnswer(response, 400, new { error = Ui.UnknownCommand });
                                    break;
                            }
                            return;
                        }

                        SendAnswer(response, 204, null);
                }
                }
                else
                {
                    SendAnswer(response, 204, null);
                }
            }
            catch (Exception e)
            {
                _logger.Error("Error processing request", e, nameof(Server_ProcessRequest));
                SendAnswer(response, 500, new { error = e.Message });

            }

        }
        /// <summary>
        /// Sets the status, writes the object as one line of UTF-8 JSON when it is not null, and
        /// closes the output stream in every case so the response ends. Failures are only logged,
        /// so the caller never learns whether the answer reached the client.
        /// </summary>
        void SendAnswer(HttpListenerResponse response, int code, object resp)
        {
            try
            {
                _logger.Info("HTTP CODE: " + code + ", BODY: " + (resp == null ? "null" : JsonConvert.SerializeObject(resp)), nameof(SendAnswer));
                response.StatusCode = code;
                if (resp != null)
                {
                    response.Headers.Add("Content-Type", "application/json");
                    using (var sw = new StreamWriter(response.OutputStream, Encoding.UTF8))
                    {
                        sw.WriteLine(JsonConvert.SerializeObject(resp));
                    }
                }
                response.OutputStream.Close();
            }
            catch (Exception e)
            {
                _logger.Error("Error sending answer", e, nameof(SendAnswer));
            }
        }


        /// <summary>
        /// Runs before the precheque and only logs the state of the main bonus payment and the
        /// plugin discount for the order; it changes nothing.
        /// </summary>
        void BeforeOrderBill((IOrder, IUser, IOperationService, IViewManager) tuple)
        {
            _logger.InfoOrder("BeforeOrderBill", tuple.Item1, nameof(BeforeOrderBill));
            var order_full = PluginContext.Operations.GetOrderById(tuple.Item1.Id);
            var data = Storage.GetData(order_full.Id);
            _logger.InfoOrder("BeforeOrderBill. Data: " +
                        JsonConvert.SerializeObject(data, new JsonSerializerSettings()
                        {
                            ReferenceLoopHandling = ReferenceLoopHandling.Ignore
                        }), tuple.Item1, nameof(BeforeOrderBill));
            if (data == null)
            {
                return;
            }

            // Prepayments are ignored; only the first non-prepay payment of the main type is
            // examined.
            var existPayment = order_full.Payments.FirstOrDefault(p => p.IsPrepay == false && p.Type.Id == Main.Id);
            if (existPayment != null)
            {
                if (existPayment.Status == PaymentStatus.New || existPayment.Status == PaymentStatus.Processed)
                {
                    var oldSum = existPayment.Sum;
                    _logger.InfoOrder($"BeforeOrderBill. existPayment {existPayment.Type.Name} on sum {oldSum} has status {existPayment.Status}",
                        tuple.Item1, nameof(BeforeOrderBill));
                }
            }

            var discount_pay = order_full
                .PaymentDiscounts
                .FirstOrDefault(p => p.Discount.DiscountType.Id == Discount.Id);
            if (discount_pay != null
                && (discount_pay.Discount.DiscountPaymentItem?.Status == PaymentStatus.New ||
                    discount_pay.Discount.DiscountPaymentItem?.Status == PaymentStatus.Processed))
            {
                var oldSum = discount_pay.DiscountSum;
                _logger.InfoOrder($"BeforeOrderBill. existPayment {Discount.Name} on sum {oldSum} has status {discount_pay.Discount.DiscountPaymentItem?.Status}",
                    tuple.Item1, nameof(BeforeOrderBill));
            }
        }

        /// <summary>
        /// Logs the same payment and discount state just before the cheque. It is subscribed only
        /// on hosts newer than 9.5.
        /// </summary>
        void BeforeDoCheque((IOrder, IReadOnlyCollection<IPaymentItem>, IOperationService, IViewManager) tuple)
        {
            _logger.InfoOrder("BeforeDoCheque. Order.Status: " + tuple.Item1.Status, tuple.Item1, nameof(BeforeDoCheque));

            var order_full = PluginContext.Operations.GetOrderById(tuple.Item1.Id);
            var data = Storage.GetData(order_full.Id);
            _logger.InfoOrder("BeforeDoCheque. Data: " +
                        JsonConvert.SerializeObject(data, new JsonSerializerSettings()
                        {
                            ReferenceLoopHandling = ReferenceLoopHandling.Ignore
                        }), tuple.Item1, nameof(BeforeDoCheque));
            if (data == null)
            {
                return;
            }

            var existPayment = order_full.Payments.FirstOrDefault(p => p.IsPrepay == false && p.Type.Id == Main.Id);
            if (existPayment != null)
            {
                if (existPayment.Status == PaymentStatus.New || existPayment.Status == PaymentStatus.Processed)
                {
                    var oldSum = existPayment.Sum;
                    _logger.InfoOrder($"BeforeDoCheque. existPayment {existPayment.Type.Name} on sum {oldSum} has status {existPayment.Status}",
                        tuple.Item1, nameof(BeforeDoCheque));
                }
            }

            var discount_pay = order_full
                .PaymentDiscounts
                .FirstOrDefault(p => p.Discount.DiscountType.Id == Discount.Id);
            if (discount_pay != null
                && (discount_pay.Discount.DiscountPaymentItem?.Status == PaymentStatus.New ||
                    discount_pay.Discount.DiscountPaymentItem?.Status == PaymentStatus.Processed))
            {
                var oldSum = discount_pay.DiscountSum;
                _logger.InfoOrder($"BeforeDoCheque. existPayment {Discount.Name} on sum {oldSum} has status {discount_pay.Discount.DiscountPaymentItem?.Status}",
                    tuple.Item1, nameof(BeforeDoCheque));
            }
        }


        /// <summary>
        /// At session close every stored item is dropped and the empty store is saved, so no order
        /// state carries into the next session.
        /// </summary>
        void CafeSessionClosing((IReceiptPrinter, IViewManager) obj)
        {
            Storage.RemoveAllData();
            Storage.Save(null, true);
        }

        /// <summary>
        /// Handles a storno of an order with stored state. An item never sent (processed == null)
        /// is simply dropped. Otherwise the purchase is cancelled at the service under the order
        /// id, and the item is saved.
        /// </summary>
        void OrderStorning((IOrder, Guid, IUser) ctx)
        {
            var data = Storage.GetData(ctx.Item1.Id);
            if (data == null)
            {
                return;
            }

            if (data.processed == null)
            {
                Storage.RemoveData(ctx.Item1.Id);
                return;
            }

            if (data == null || data.canceled)
            {
                return;
            }

            // A purchase that never reached the service is flagged at once, so the offline resend
            // does not send it; a registered one is flagged once the service confirms its cancel.
            data.canceled = data.processed == false;



            var order = ctx.Item1;
            _logger.InfoOrder("On Order deleted", order, nameof(OrderStorning));
            // Only the token and the proxy are copied from the shared API into this separate
            // client.
            Api api = new Api();
            api.Token= Settings.Default.Token;
            api.Proxy = API.Proxy;
            var result = api
                .send(new CancelPurchaseRequest()
            {
                external_purchase_id = order.Id.ToString(),
                }, true);
            // For a purchase that reached the service, only a confirmed cancel sets canceled.
            if (result?.success == true)
            {
                data.canceled = true;
            }
            Storage.Save(order.Id, true);
        }

        /// <summary>
        /// A plugins-menu action that looks up a guest with no order attached and shows the guest
        /// window with a zero sum. When the cashier changes data, it sends the changes and reloads
        /// the guest. Errors raised inside the dispatcher are carried out in flags and rethrown
        /// after Invoke returns, then end up as an error message in the host.
        /// </summary>
        public void ShowInfo((IViewManager viewManager, IReceiptPrinter receiptPrinter) ctx)
        {


            BuyerInfoResponse info = null;
            try
            {

                string error_message = null;
                bool error = false;
                string number = null;

                // number is filled by the lookup through ref and is reused to reload the guest
                // after a change.
                info = Helper.GetCardExec(ctx.viewManager, null, null, "", ref number, true);

                System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    try
                    {

                        WriteOffRequestResponse response = null;

                        var window = new UserWindow(ref info, ref response, 0, API, "", null, ctx.viewManager, false);
                        window.ShowDialog();

                        if (window.Actions == Actions.Change)
                        {
                            // A guest whose registration still needs confirmation must verify an
                            // SMS code before their data is sent.
                            if (info.registration_confirmation_required)
                            {
                                Helper.VerifySms(Properties.Ui.ConfirmSms, ctx.viewManager, info.phone, true);
                            }

                            var resp = API.send(window.Data, false) as BaseResponse;

                            if (resp.success)
                            {
                                info = API.BuyerInfo(number);
                            }
                            else
                            {
                                PluginContext.Operations.AddErrorMessage(resp.error_description ?? Ui.Error, "DrabeTor", TimeSpan.FromSeconds(5));
                            }
                        }
                    }
                    catch (PaymentActionCancelledException)
                    {
                        error = true;
                    }
                    catch (PaymentActionFailedException e)
                    {
                        error = true;
                        error_message = e.Message;
                    }
                }
                ));
                // A cancel with no message becomes PaymentActionCancelledException, and a failure
                // keeps its message. Both are caught just below and shown.
                if (error)
                {
                    if (error_message == null)
                    {
                        throw new PaymentActionCancelledException();
                    }
                    else
                    {
                        throw new PaymentActionFailedException(error_message, false);
                    }
                }
            }
            catch (Exception e)
            {
                PluginContext.Operations.AddErrorMessage(e.Message, "DrabeTor", null);
                _logger.Error("Error showing info", e, nameof(ShowInfo));
            }
        }

        /// <summary>
        /// The order-screen button. It finds or asks for the guest, binds them to the order, and
        /// loops showing the guest window until an action ends the loop. Each pass asks the service
        /// for the write-off, and a failed reply shows an error and stops. Change sends edited
        /// guest data and repeats, Close cancels, Clear unbinds the guest, Accrue keeps only the
        /// discount, and WriteOff stores the full available sum. Storage is always saved at the
        /// end.
        /// </summary>
        static void ButtonClick((IOrder order, IOperationService operationService, IViewManager viewManager) ctx)
        {

            // With HideButtonOnPrecheque, a billed order only gets a popup.
            if (Properties.Settings.Default.HideButtonOnPrecheque && ctx.order.Status == OrderStatus.Bill)
            {
                ctx.viewManager.ShowOkPopup(
                    Properties.Ui.Error,
                    Properties.Ui.OrderInPrecheque);
                return;
            }
            // Computed once and reused for newly stored items and for the write-off request.
            string legal_name = GetLegalName(ctx.order.Id);
            // The whole flow runs on the UI dispatcher, and Invoke blocks the calling thread until
            // it ends.
            Application.Current.Dispatcher.Invoke(() =>
            {
                _logger.InfoOrder("ButtonClick!!!", ctx.order, nameof(ButtonClick));
                try
                {
                    var data = Storage.GetData(ctx.order.Id);

                    var identifier = "";
                    if (data != null)
                    {
                        // The lookup starts from the stored identifier, else the card number, else
                        // the phone from the previous reply.
                        identifier = data.identifier ?? data.response?.card_number ?? data.response?.phone;
                    }
                    BuyerInfoResponse info = null;
                    try
                    {
                        try
                        {



                            // An empty identifier is asked for there.
                            info = Helper.GetCardExec(ctx.viewManager, ctx.order?.Id, null,
                                ctx.order?.Waiter?.Name ?? ctx.order?.Cashier?.Name ?? "-", ref identifier, true);

                            // Without loyalty_without_client, a missing guest ends the flow
                            // silently. With it, the order is bound with a null reply.
                            if (!Properties.Settings.Default.loyalty_without_client && info == null)
                            {
                                throw new PaymentActionCancelledException();
                            }


                            if (data != null)
                            {
                                data.response = info;
                                data.identifier = identifier;
                            }
                            else
                            {
                                data = new StorageItem()
                                {
                                    response = info,
                                    orderId = ctx.order.Id,
                                    legal_name = legal_name,
                                    identifier = identifier
                                };
                                Storage.AddData(data, true);
                            }


                            if (info != null)
                            {
                                Helper.AddClient(ctx.order.Id, data, info, ctx.operationService);
                            }

                            ToggleUserPoints(data);

                            var write_off_request = Helper.PrepareWriteOffRequest(PluginContext.Operations.GetOrderById(ctx.order.Id), info, null, data, legal_name, null);


                            // repeat is set only by the Change action, which makes the loop run
                            // again with the updated guest data.
                            var repeat = false;
                            do
                            {
                                repeat = false;
                                var response = API.send(write_off_request, true) as WriteOffRequestResponse;
                                data.write_off = response;
                                if (response != null && response.success)
                                {
                                    data.discount = response.total_discount_drabetor;

                                    string error_message = null;
                                    var error = false;

                                    // This Invoke is made from the dispatcher thread itself, so it
                                    // runs inline, and the flags and repeat set inside it are
                                    // visible as soon as it returns.
                                    System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
                                    {
                                        try
                                        {
                                            var window = new UserWindow(ref info, ref response, ctx.order.ResultSum, API, ctx.order.Waiter?.Name ?? ctx.order.Cashier?.Name, ctx.order, ctx.viewManager, Properties.Settings.Default.BlockWithdraw);
                                            window.ShowDialog();
                                            _logger.InfoOrder("Action is " + window.Actions, ctx.order, nameof(ButtonClick));
                                            _logger.InfoOrder("Promocode from data: " + data.promocode + ", promocode from windows: " + window.Promocode, ctx.order, nameof(ButtonClick));
                                            // The window may hold a newer write-off reply; the old
                                            // reply is kept when it does not.
                                            response = window.response ?? response;
                                            data.promocode = string.IsNullOrEmpty(window.Promocode) ? data.promocode : window.Promocode;
                                            if (window.Actions == Actions.Change)
                                            {
                                                if (info.registration_confirmation_required)
                                                {
                                                    Helper.VerifySms(Properties.Ui.ConfirmSms, ctx.viewManager, info.phone, true);
                                                }

                                                var resp = API.send(window.Data, false) as BaseResponse;

                                                if (resp.success)
                                                {
                                                    info = API.BuyerInfo(info.phone);
                                                }
                                                repeat = true;
                                            }
                                            if (window.Actions == Actions.Close)
                                            {
                                                throw new PaymentActionCancelledException();
                                            }


                                            // Clear unbinds the client, drops the stored state,
                                            // and ends with a failure that tells the cashier to
                                            // choose the payment again. With data now null, the
                                            // finally block below sets the discount to 0.
                                            if (window.Actions == Actions.Clear)
                                            {
                                                if (info != null)
                                                {
                                                    var client = PluginContext.Operations.TryGetClientByPhone(info.phone, PluginContext.Operations.AuthenticateByPin(Pin));
                                                    Helper.RemoveClientFromOrder(ctx.order.Id, data, client, ctx.operationService);
                                                }
                                                Storage.RemoveData(ctx.order.Id);
                                                data = null;
                                                info = null;
                                                repeat = false;
                                                PluginContext.Operations.AddNotificationMessage(Ui.ClientUnboundSelectPaymentAgain, "DrabeTor", TimeSpan.FromSeconds(5));
                                                throw new PaymentActionFailedException(Ui.ClientUnboundSelectPaymentAgain, false);

                                            }



                                            // Accrue means no bonuses are written off. write is
                                            // set to 0, the window's discount is kept, and the
                                            // cancel exception skips the remaining checks and
                                            // leaves the loop.
                                            if (window.Actions == Actions.Accrue)
                                            {
                                                if (info != null)
                                                {
                                                    PluginContext.Operations.AddNotificationMessage(string.Format(Properties.Ui.CardAccrueNotification, CardUtils.MaskCardTrack(info.phone), info.balance, info.name), "DrabeTor", TimeSpan.FromSeconds(5));
                                                }

                                                data.write = 0;
                                                data.discount = window.response.total_discount_drabetor;
                                                data.promocode = window.Promocode ?? data.promocode;
                                                _logger.InfoOrder("Got discount " + data.discount, ctx.order, nameof(ButtonClick));
                                                repeat = false;
                                                Helper.SetType(Discount, ctx.order.Id, data?.discount ?? 0,
                                                    data?.discount ?? 0,
                                                    data?.discount ?? 0,
                                                    ctx.operationService);
                                                _logger.InfoOrder("Current data is " + JsonConvert.SerializeObject(data), ctx.order, nameof(ButtonClick));
                                                throw new PaymentActionCancelledException();
                                            }

                                            if (window.Actions == Actions.WriteOff)
                                            {

                                                // WriteOff stores the whole available amount as the
                                                // sum to pay; the main payment itself is set when
                                                // the order navigates to payment.
                                                data.write = response.write_off_available;
                                                data.discount = response.total_discount_drabetor;
                                                data.write_off = response;
                                                _logger.InfoOrder($@"Balance: {response.balance}. Write off available: {response.write_off_available}, Discount: {data.discount}", ctx.order, nameof(ButtonClick));
                                                PluginContext.Operations
                                                        .AddNotificationMessage(string.Format(Properties.Ui.BalanceWriteOffNotification, response.balance, response.write_off_available, response.card_payment_available),
                                                                     "DrabeTor",
                                                                    TimeSpan.FromSeconds(Properties.Settings.Default.NotifyTime));
                                                repeat = false;
                                            }
                                        }
                                        catch (PaymentActionCancelledException e)
                                        {
                                            _logger.WarnOrder("Payment action cancelled", ctx.order, e, nameof(ButtonClick));
                                            error_message = e.Message;
                                            error = true;
                                        }
                                        catch (PaymentActionFailedException e)
                                        {
                                            error = true;
                                            error_message = e.Message;
                                        }
                                        finally
                                        {
                                            // Runs after every window action, so the discount type
                                            // always ends up matching data.discount, or 0 after
                                            // Clear.
                                            Helper.SetType(Discount, ctx.order.Id, data?.discount ?? 0,
                                                data?.discount ?? 0,
                                                data?.discount ?? 0,
                                                ctx.operationService);
                                        }
                                    })
                                    );
                                }
                                else
                                {
                                    PluginContext.Operations.AddErrorMessage(response?.error_description ?? Ui.BuyerNotFound, "DrabeTor", TimeSpan.FromSeconds(5));
                                    break;
                                }
                            }
                            while (repeat);

                        }
                        catch (PaymentActionCancelledException) { }
                        catch (Exception e)
                        {
                            PluginContext.Operations.AddWarningMessage(e.Message, "DrabeTor", TimeSpan.FromSeconds(5));
                            _logger.ErrorOrder("Error in button click", ctx.order, e, nameof(ButtonClick));
                        }

                    }
                    finally
                    {
                        // While a guest reply exists, it is written back to storage, with a new
                        // item created if the stored one is gone, and the panel is refreshed.
                        // After Clear, or with no guest, the panel is hidden.
                        if (info != null)
                        {
                            data = Storage.GetData(ctx.order.Id);
                            if (data != null)
                            {
                                data.response = info;
                            }
                            else
                            {
                                Storage.AddData(new StorageItem()
                                {
                                    response = info,
                                    orderId = ctx.order.Id,
                                    legal_name = legal_name
                                }, true);
                            }
                            ToggleUserPoints(Storage.GetData(ctx.order.Id));
                        }
                        else
                        {
                            ScreenHelper.Hide();
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.ErrorOrder("Error in button click", ctx.order, ex, nameof(ButtonClick));
                }
                finally
                {
                    // Saved whatever happened, including cancels and failures.
                    Storage.Save(ctx.order.Id, true);
                }
            });
        }

        /// <summary>
        /// Sends a purchase by order id; the offline resend uses it.
        /// </summary>
        public static ShortenedChequeExtensions OnCashRegisterChequePrinted(Guid orderId)
        {
            return SendCheque(PluginContext.Operations.GetOrderById(orderId));
        }

        /// <summary>
        /// Sends an order as a purchase and returns the service's text to print after the cheque,
        /// or null. The shared lock serialises it with every other caller, so the timer and the
        /// order-closed notifications never send the same order at the same time. Orders already
        /// processed or canceled are skipped. An order without a stored item is sent only when
        /// SendAllPayments is on, and then gets a bare item first.
        /// </summary>
        private static ShortenedChequeExtensions SendCheque(IOrder order)
        {
            lock (Helper.lock_object)
            {
                var orderId = order?.Id ?? Guid.Empty;
                var data = Storage.GetData(orderId);
                if (order == null)
                {
                    return null;
                }


                try
                {
                    _logger.InfoOrder($"OnCashRegisterChequePrinted, sendAllPayment: {Settings.Default.SendAllPayments}" +
                        $", order status is {order.Status}", order, nameof(SendCheque));
                    _logger.InfoOrder("Data is " + (data == null ? "null" : Newtonsoft.Json.JsonConvert.SerializeObject(data)), order, nameof(SendCheque));
                    if (data != null && data.processed == true)
                    {
                        return null;
                    }

                    if (data?.canceled == true)
                    {
                        return null;
                    }

                    if (data == null && !Settings.Default.SendAllPayments)
                    {
                        return null;
                    }

                    if (data == null)
                    {
                        _logger.InfoOrder("OnCashRegisterChequePrinted No data, add data", order, nameof(SendCheque));
                        Storage.AddData(new StorageItem { orderId = orderId, legal_name = GetLegalName(order) }, true);
                        data = Storage.GetData(orderId);
                    }

                    if (data == null)
                    {
                        return null;
                    }

                    var amount = order.ResultSum;

                    var applied_discount = order
                       .AppliedDiscounts
                       .FirstOrDefault(x => x.Discount.DiscountType.Id == Discount?.Id);

                    var cheque = Helper.GetCheque(order, data.legal_name, applied_discount);
                    _logger.InfoOrder("GetCheque " + Newtonsoft.Json.JsonConvert.SerializeObject(cheque), order, nameof(SendCheque));
                    // write_off_bonus and card_payment_amount are always sent as 0. The order id
                    // is the external purchase id that OrderStorning uses again to cancel the
                    // purchase.
                    var request = new PurchaseRequest
                    {
                        cashier_name = order.Cashier?.Name ?? order.Waiter?.Name,
                        phone = data?.response?.phone,
                        write_off_bonus = 0,
                        external_purchase_id = order.Id.ToString(),
                        table = order.Tables.FirstOrDefault()?.Number.ToString()
                    };

                    // A sale channel stored for the order, such as one given at external check-in,
                    // overrides the one chosen from the order type.
                    if (Settings.Default.use_sale_channel)
                    {
                        request.sale_channel = "in_institution";
                        if (order is IDeliveryOrder)
                        {
                            request.sale_channel = "delivery";
                        }
                    }
                    if (!string.IsNullOrEmpty(data.sale_channel))
                    {
                        request.sale_channel = data.sale_channel;
                    }
                    var premiumPaymentItem = order.Payments.FirstOrDefault(a => a.Type.Id == Discount?.Id);

                    amount = premiumPaymentItem != null
                        ? premiumPaymentItem.Sum
                        : (order.AppliedDiscounts.FirstOrDefault(a => a.Discount.DiscountType.Id == Discount?.Id)
                         ?? order.PaymentDiscounts.FirstOrDefault(x => x.Discount.DiscountType.Id == Discount?.Id))?
                        .DiscountSum ?? 0;
                    _logger.InfoOrder(
                        $"DiscountTypeSum: {amount} Order result sum {order.ResultSum} Order full sum {order.FullSum} items discount sum {request.items.Sum(a => a.discount)}",
                        order, nameof(SendCheque));
                    request.card_payment_amount = 0;
                    if (order.Waiter != null)
                    {
                        // Only the waiter is listed; with no waiter, waiters_names stays unset.
                        request.waiters_names = new Collection<string>();
                        request.waiters_names.Add(order.Waiter?.Name);
                    }



                    decimal items_sum = 0;
                    var items = new BindingList<PurchaseRequestItem>();
                    foreach (var item in cheque)
                    {
                        items_sum += item.amount;
                        var purchase_item = new PurchaseRequestItem
                        {
                            amount = item.amount,
                            cost = 0,
                            quantity = item.quantity,
                            discount = item.discount,
                        };
                        purchase_item.type = item.isService ? "service" : "other";
                        purchase_item.name = item.product;

                        purchase_item.groups = item.groups;
                        purchase_item.tags = item.tags?.ToList();
                        purchase_item.external_item_id = item.external_item_id;
                        // A negative discount is a markup, so it is folded into the amount and the
                        // discount set to 0. Example: amount 100 with discount −10 becomes amount
                        // 110 with discount 0.
                        if (purchase_item.discount < 0)
                        {
                            purchase_item.amount -= purchase_item.discount;
                            purchase_item.discount = 0;
                        }
                        items.Add(purchase_item);
                    }

                    request.items = items;


                    // A promocode in the guest reply takes precedence over the one stored for the
                    // order.
                    request.promocode = data?.response?.promocode ?? data.promocode;
                    _logger.InfoOrder($"Payment on sum {order.ResultSum}", order, nameof(SendCheque));



                    _logger.InfoOrder("PAYMENT#;" + order.Number + ";" + order.ResultSum, order, nameof(SendCheque));



                    PurchaseResponse response = RalvoRio.API.send(request, true) as PurchaseResponse;
                    data.purchase = response;
                    // An empty or failed reply is turned into an exception, so the catch below
                    // counts it as a failed try.
                    if (response == null || !response.success)
                    {
                        throw new ApplicationException(
                            $"Can't process bonus for order {orderId}. Error: {response?.error_description ?? "Unknown error"}");
                    }
                    // Marked processed only after a successful reply; the finally block saves the
                    // flag.
                    data.processed = true;

                    PluginContext.Operations.AddNotificationMessage(String.Format(Properties.Ui.WriteOffAccrueBalanceNotification,
                        response.total_write_off_bonus,
                        response.balance,
                        response.total_write_on_bonus),
                        "DrabeTor",
                                       TimeSpan.FromSeconds(Settings.Default.NotifyTime));

                    // The service's print_on_check text becomes the document printed after the
                    // cheque.
                    var doc = Helper.GetDoc(response.print_on_check);
                    return new ShortenedChequeExtensions() { AfterCheque = doc };
                }
                catch (Exception e)
                {
                    // A failure leaves processed false for the offline resend and counts the try.
                    // Once tries exceeds 10, for instance going from 10 to 11, the order is marked
                    // processed and no longer retried.
                    if (data != null)
                    {
                        data.processed = false;
                        data.tries += 1;
                        if (data.tries > 10)
                        {
                            _logger.ErrorOrder("Order processed after 10 failed tries", order, nameof(SendCheque));
                            data.processed = true;
                        }
                        _logger.ErrorOrder("Can't process bonus for order", order, e, nameof(SendCheque));
                    }
                    return null;
                }
                finally
                {
                    _logger.InfoOrder("Finally SendCheque", order, nameof(SendCheque));
                    Storage.Save(orderId, true);
                }
            }
        }


        /// <summary>
        /// Prepares the bonus and discount payments when the cashier opens payment; the
        /// order-change debounce also runs it. It makes sure a stored item exists, sets the
        /// electronic receipt contact, and clears the plugin discount. It then asks the service for
        /// a fresh write-off and sets the main payment and the discount. Errors are logged, and
        /// storage is saved in every case.
        /// </summary>
        public void NavigateToPaymentScreen((IOrder order, IPointOfSale value, IOperationService operationService, IViewManager notifier, INavigatingToPaymentScreenOperationContext printContext) ctx)
        {

            try
            {
                _logger.InfoOrder("NavigateToPaymentScreen", ctx.order, nameof(NavigateToPaymentScreen));

                var data = Storage.GetData(ctx.order.Id);
                if (data == null)
                {
                    _logger.InfoOrder("Data is null", ctx.order, nameof(NavigateToPaymentScreen));
                    // BillChequePrinting may bind a guest from order data or a comment and store
                    // an item.
                    BillChequePrinting(ctx.order.Id);
                    data = Storage.GetData(ctx.order.Id);
                    if (data == null)
                    {

                        if (Settings.Default.show_add_client_on_navigate_to_cash)
                        {
                            // The guest window is offered here only when the setting asks for it,
                            // and never for a billed order when HideButtonOnPrecheque is on.
                            if (!(Properties.Settings.Default.HideButtonOnPrecheque && ctx.order.Status == OrderStatus.Bill))
                            {
                                ButtonClick((ctx.order, ctx.operationService, ctx.notifier));

                                data = Storage.GetData(ctx.order.Id);
                            }
                        }

                        if (data == null)
                        {
                            // Even without a guest a bare item is stored, so the purchase can
                            // still be sent later.
                            Storage.AddData(new StorageItem
                            {
                                orderId = ctx.order.Id,
                                legal_name = GetLegalName(ctx.value)
                            }, true);
                            data = Storage.GetData(ctx.order.Id);
                        }


                    }
                    else
                    {
                        // The legal name for the point of sale in the notification wins over the
                        // one stored earlier, unless the mapping gives null.
                        data.legal_name = GetLegalName(ctx.value) ?? data.legal_name;
                    }
                }
                else
                {

                    var existPayment = ctx.order.Payments.FirstOrDefault(x => x.Type.Id == Main.Id);
                    // Without a fixed value, a sum the cashier typed into the main payment becomes
                    // the stored write.
                    if (existPayment != null && !data.fixed_write_off_value)
                    {

                        data.write = existPayment.Sum;
                    }
                }

                if (ctx.printContext != null && data.response != null)
                {
                    try
                    {
                        var context = ctx.printContext;
                        // The first argument is true when the guest did not agree to electronic
                        // receipts. A guest with no email gets the phone with exactly one leading
                        // '+' ("123" becomes "+123"). The email is passed only when the guest
                        // agreed.
                        context.ChequeAdditionalInfo =
                           new ChequeAdditionalInfo(!data.response.is_agreed_receive_electronic_receipt,
                            string.IsNullOrEmpty(data.response.email) ? "+" + data.response.phone?.TrimStart('+') : "",
                                   data.response.is_agreed_receive_electronic_receipt ? data.response.email : "",
                               "");
                    }
                    catch (ConstraintViolationException e)
                    {
                        _logger.ErrorOrder("Error setting additional info", ctx.order, e, nameof(NavigateToPaymentScreen));
                    }
                    catch (Exception e)
                    {
                        _logger.ErrorOrder("Error setting additional info", ctx.order, e, nameof(NavigateToPaymentScreen));
                    }
                }

                // The plugin discount is cleared before the new write-off request, so the reply is
                // computed on the order without it.
                ClearDiscount(ctx.operationService, ctx.order);

                _logger.InfoOrder("PrepareWriteOff", ctx.order, nameof(NavigateToPaymentScreen));
                var write_off_request = Helper.PrepareWriteOffRequest(PluginContext.Operations.GetOrderById(ctx.order.Id), data.response, data.write_off, data, data.legal_name, data.promocode);

                write_off_request.promocode = data.promocode ?? data.response?.promocode;
                 
                var write_off = API.send(write_off_request, true) as WriteOffRequestResponse;


                if (write_off?.success == true)
                {
                    _logger.InfoOrder("Current sum is " + data.write, ctx.order, nameof(NavigateToPaymentScreen));
                    _logger.InfoOrder("write_off_available " + write_off.write_off_available, ctx.order, nameof(NavigateToPaymentScreen));
                    data.discount =
                        write_off.total_discount_drabetor;
                    // Without a fixed value, any positive write is replaced by the full available
                    // amount. Example: write 100 with 300 available gives 300, while write 0 stays
                    // 0.
                    if ((data.write > 0) && !data.fixed_write_off_value)
                    {
                        data.write = write_off.write_off_available;
                    }
                    // The order revision at which this write-off was computed is kept with the
                    // item.
                    data.revision = ctx.order.Revision;
                    data.write_off = write_off;
                }

                data.write_off = write_off;
                _logger.InfoOrder(JsonConvert.SerializeObject(data), ctx.order, nameof(NavigateToPaymentScreen));
                // The main payment gets sum data.write with limits 0 and data.write. The discount
                // gets data.discount for all three values.
                Helper.SetType(Main, ctx.order.Id, data.write, 0, data.write, ctx.operationService, 3);
                Helper.SetType(Discount, ctx.order.Id, data.discount,
                    data.discount,
                    data.discount,
                    ctx.operationService);
            }
            catch (Exception e)
            {
                _logger.ErrorOrder("Error navigating to payment screen", ctx.order, e, nameof(NavigateToPaymentScreen));
            }
            finally
            {
                Storage.Save(ctx.order.Id, true);
            }
        }




        /// <summary>
        /// Runs on precheque printing, and also from NavigateToPaymentScreen and the cash cheque.
        /// Without a bound guest, it tries to bind one from a value in the order's external data,
        /// or from the last product item's comment when allowed. With a guest, it requests the
        /// write-off again and returns the service's precheque text; in every other case it returns
        /// PrechequeText. Storage is saved before returning.
        /// </summary>
        public ChequeExtensions BillChequePrinting(Guid orderId)
        {
            try
            {
                _logger.InfoOrder("BillChequePrint", orderId, nameof(BillChequePrinting));
                var data = Storage.GetData(orderId);

                var order = PluginContext.Operations.GetOrderById(orderId);
                // The last product item that is not deleted; its comment may serve as a scanned
                // guest value.
                var last = order
                    .Items
                    .Select(a => a as IOrderProductItem)
                    .Where(a => a != null)
                    .LastOrDefault(a => a.Deleted == false);


                if (data == null || data.response == null)
                {
                    // A value stored on the order under this external-data key takes precedence
                    // over the item comment.
                    string arbus_iikowaiter_checkinscannedvalue = GetExternalData(order.Id, "arbus.iikowaiter.checkinscannedvalue");
                    // The comment is used only with process_order_comments and no external value,
                    // and only when the comment itself is not deleted.
                    if (Properties.Settings.Default.process_order_comments && arbus_iikowaiter_checkinscannedvalue == null)
                    {
                        if (last?.Comment != null && last.Comment.Deleted == false)
                        {
                            _logger.InfoOrder("arbus.iikowaiter.checkinscannedvalue is empty"
                                , order, nameof(BillChequePrinting));
                            _logger.InfoOrder($"Comment is {last.Comment.Comment} for item {last.Product.Name} with state {last.Status}"
                                , order, nameof(BillChequePrinting));
                            arbus_iikowaiter_checkinscannedvalue = last.Comment.Comment;
                        }
                    }
                    if (arbus_iikowaiter_checkinscannedvalue != null)
                    {
                        _logger.InfoOrder("arbus.iikowaiter.checkinscannedvalue is " + arbus_iikowaiter_checkinscannedvalue, order, nameof(BillChequePrinting));
                        BuyerInfoResponse info = null;
                        try
                        {
                            // Lookup failures are logged and leave the order unbound.
                            info = Helper.GetCardExec(null, order?.Id, null, order?.Waiter?.Name ?? order?.Cashier?.Name, ref arbus_iikowaiter_checkinscannedvalue, true);
                        }
                        catch (Exception e)
                        {
                            _logger.ErrorOrder("Error getting card", order, e, nameof(BillChequePrinting));
                        }
                        if (info != null)
                        {
                            if (data == null)
                            {
                                Storage.AddData(new StorageItem()
                                {
                                    response = info,
                                    orderId = orderId,
                                    identifier = arbus_iikowaiter_checkinscannedvalue
                                }, true);
                                data = Storage.GetData(orderId);
                            }
                            else
                            {
                                data.response = info;
                                data.identifier = arbus_iikowaiter_checkinscannedvalue;
                            }
                            ToggleUserPoints(data);
                        }
                    }
                }

                if (data?.response != null)
                {
                    var write_off_request = Helper.PrepareWriteOffRequest(order, data.response, data.write_off, data, null, null);
                    var write_off = API.send(write_off_request, true) as WriteOffRequestResponse;
                    if (write_off?.success == true)
                    {
                        data.write_off = write_off;
                        // A zero discount in the reply keeps the discount stored before.
                        if (write_off.total_discount_drabetor > 0)
                        {
                            data.discount = write_off.total_discount_drabetor;
                        }
                        if (!string.IsNullOrEmpty(write_off.print_on_precheck))
                        {
                            _logger.InfoOrder("Printing: " + write_off.print_on_precheck, order, nameof(BillChequePrinting));
                            var doc = Helper.GetDoc(write_off.print_on_precheck);
                            return new ChequeExtensions() { AfterFooter = doc };
                        }
                    }
                }
            }
            catch (Exception e)
            {
                _logger.ErrorOrder("Error printing bill cheque", orderId, e, nameof(BillChequePrinting));
            }
            finally
            {
                Storage.Save(orderId, true);
            }
            // The fallback footer whenever no service text was returned, including after an error.
            return new ChequeExtensions() { AfterFooter = Helper.GetDoc(Settings.Default.PrechequeText) };
        }

        /// <summary>
        /// Reads the order by id and returns its external data stored under key.
        /// </summary>
        public static string GetExternalData(Guid orderId, string key)
        {
            return PluginContext.Operations.TryGetOrderExternalDataByKey(PluginContext.Operations.GetOrderById(orderId), key);
        }

        /// <summary>
        /// When an order is split across cash registers, its stored guest state moves to each new
        /// order and is removed from the original. Each part copies the reply, discount and
        /// purchase and gets its own legal name. Its write is the sum of write_off_available over
        /// the original write-off items that match its cheque items by external_item_id and amount.
        /// Example: original items A (300, 90 available) and B (200, 60 available); a part holding
        /// A gets write 90. Parts are fixed, so navigation to payment keeps these sums.
        /// </summary>
        public void OrderSplit((IOrder, Guid[], IUser) ctx)
        {
            try
            {
                _logger.InfoOrder("OnOrderSplit, for orders: " + JsonConvert.SerializeObject(ctx.Item2), ctx.Item1, nameof(OrderSplit));
                var data = Storage.GetData(ctx.Item1.Id);
                if (data != null)
                {
                    Storage.RemoveData(ctx.Item1.Id);
                    foreach (var order in ctx.Item2)
                    {
                        _logger.Info("Split to " + order, nameof(OrderSplit));
                        var split_order = PluginContext.Operations.GetOrderById(order);

                        var legal_name = GetLegalName(order);
                        decimal sum = 0;
                        // A part gets write 0 when no bonuses were to be written off on the
                        // original order.
                        if (data.write > 0)
                        {
                            var cheque = Helper.GetCheque(split_order, legal_name, null);
                            foreach (var item in cheque)
                            {
                                _logger.Info("Find writeOffSum for " + item.external_item_id, nameof(OrderSplit));
                                var writeOffSum = data.write_off.items.FirstOrDefault(x => x.external_item_id == item.external_item_id && x.amount == item.amount)?.write_off_available ?? 0;
                                _logger.Info("Sum is find " + writeOffSum, nameof(OrderSplit));

                                sum += writeOffSum;
                            }
                        }
                        _logger.Info("New write sum is " + sum, nameof(OrderSplit));
                        Storage.AddData(new StorageItem()
                        {
                            orderId = order,
                            response = data.response,
                            discount = data.discount,
                            purchase = data.purchase,
                            write = sum,
                            write_off = data.write_off,
                            legal_name = legal_name,
                            fixed_write_off_value = true
                        }, true);
                        Storage.Save(order, true);
                    }
                }
            }
            catch (Exception e)
            {
                _logger.ErrorOrder("Error splitting order", ctx.Item1, e, nameof(OrderSplit));
            }
        }

        /// <summary>
        /// Nothing is done when a notification stream ends or fails.
        /// </summary>
        public void OnError(Exception error)
        {
        }

        public void OnCompleted()
        {
        }


        /// <summary>
        /// Updates the on-screen guest panel. It is hidden when there is no item, no reply or no
        /// guest name. Otherwise the order id is recorded, and the name, balance, discount and
        /// write-off limit are shown when ScreenHelper.CheckOrderId accepts that id.
        /// </summary>
        public static void ToggleUserPoints(StorageItem data = null)

        {
            try
            {


                if (data == null || data.response == null || data.response.name == null)
                {
                    ScreenHelper.Hide();
                    return;
                }



                if (data.response != null && data.response.name != null)
                {
                    ScreenHelper.SetOrderId(data?.orderId);
                }

                if (ScreenHelper.CheckOrderId(data?.orderId))
                {

                    ScreenHelper.Show(data.response?.name,
                        (data.response?.balance ?? 0).ToString(),
                        data.discount.ToString(),
                        (data.write_off?.write_off_available ?? 0).ToString());
                }
            }
            catch (Exception e)
            {
                _logger.Error("Error toggling user points", e, nameof(ToggleUserPoints));
            }
        }

        /// <summary>
        /// Runs before the instance constructor, so the logger and the host version exist when the
        /// constructor logs.
        /// </summary>
        static RalvoRio()
        {
            _logger = new PluginLogger(nameof(RalvoRio));
            // A version string that does not parse leaves null, which skips the BeforeDoCheque
            // subscription.
            IikoVersion = Version.TryParse(PluginContext.Integration.GetApplicationVersion(), out var parsedVersion) ? parsedVersion : null;
        }

        /// <summary>
        /// Makes sure a WPF Application and dispatcher exist for the plugin's dialogs. If the host
        /// already has one, the language is applied on its thread. Otherwise a dedicated STA thread
        /// runs a new Application that shuts down only when told to. The caller waits for its
        /// Startup, so Application.Current is set before this method returns.
        /// </summary>
        private static void InitializeUiDispatcher()
        {
            if (Application.Current != null)
            {
                Application.Current.Dispatcher.Invoke(Ui.ApplyLanguage);
                return;
            }

            using (var uiThreadStartedSignal = new ManualResetEvent(false))
            {
                var dispatcherThread = new Thread(() =>
                {
                    Ui.ApplyLanguage();

                    var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
                    StartupEventHandler startupHandler = null;
                    startupHandler = (s, e) =>
                    {
                        uiThreadStartedSignal.Set();
                        app.Startup -= startupHandler;
                    };
                    app.Startup += startupHandler;
                    app.Run();
                });
                dispatcherThread.SetApartmentState(ApartmentState.STA);
                dispatcherThread.Start();
                // Blocks until Startup has fired, so no handler is registered before the
                // dispatcher exists.
                uiThreadStartedSignal.WaitOne();
                ownsUiDispatcher = true;
            }
        }

        /// <summary>True when the plug-in started the UI dispatcher itself; the host's own one is left running.</summary>
        private static bool ownsUiDispatcher;

        /// <summary>
        /// Stops the dispatcher only when this plugin started it, then waits for its thread to end;
        /// an Application owned by the host is left untouched.
        /// </summary>
        private static void ShutdownUiDispatcher()
        {
            if (!ownsUiDispatcher)
            {
                return;
            }
            Application.Current.Dispatcher.InvokeShutdown();
            Application.Current.Dispatcher.Thread.Join();
        }

        /// <summary>
        /// The last screen the host reported; order_changed reads it from a timer thread to find
        /// the current order.
        /// </summary>
        public static IScreen screen { get; set; }
        /// <summary>
        /// Tracks the current screen. It shows the guest panel for an order with a stored guest
        /// reply, and hides it for other orders and for screens without an order.
        /// </summary>
        public void OnNext(IScreen value)
        {
            screen = value;
            if (value is IScreenWithOrder screenWithOrder)
            {
                var order_id = screenWithOrder.Order.Id;
                var data = Storage.GetData(order_id);
                ScreenHelper.SetOrderId(order_id);
                if (data == null || data.response == null)
                {
                    ScreenHelper.Hide();
                    return;
                }

                ScreenHelper.Show(data.response?.name,
                        (data.response?.balance ?? 0).ToString(),
                        data.discount.ToString(),
                        (data.write_off?.write_off_available ?? 0).ToString());
            }
            else
            {
                ScreenHelper.SetOrderId(null);
                ScreenHelper.Hide();
            }
        }

        /// <summary>
        /// DateTime.MaxValue means no order change is pending; OnNext stamps the time and
        /// order_changed clears it.
        /// </summary>
        private DateTime order_changed_time = DateTime.MaxValue;
        /// <summary>
        /// Created on the first qualifying change; it ticks every second until Dispose.
        /// </summary>
        Timer order_changed_timer;

        /// <summary>
        /// A closed order is sent as a purchase straight away. For an open order with a bound
        /// guest, the change time is stamped and the debounce timer is started if needed. Billed
        /// orders and orders without a guest are ignored.
        /// </summary>
        public void OnNext(EntityChangedEventArgs<IOrder> ev)
        {
            if (ev.Entity.Status == OrderStatus.Closed)
            {
                _logger.InfoOrder("Order closed", ev.Entity, nameof(OnNext));
                SendCheque(ev.Entity);
                return;
            }

            // A change of an open order with a guest is recomputed by order_changed once the order
            // has been quiet for a second.
            if (ev.Entity.Status == OrderStatus.New && Storage.GetData(ev.Entity.Id)?.response != null)
            {
                order_changed_time = DateTime.Now;
                // ??= keeps the single timer, so later changes only move the stamp.
                order_changed_timer ??= new Timer(new TimerCallback(order_changed), null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
            }
        }

        /// <summary>
        /// A closed delivery order is logged with its payment type names and sent as a purchase
        /// like an ordinary order.
        /// </summary>
        public void OnNext(EntityChangedEventArgs<IDeliveryOrder> ev)
        {
            if (ev.Entity.Status == OrderStatus.Closed)
            {
                _logger.Info($"###DeliveryOrderClosed###orderId={ev.Entity.Id}###orderNumber={ev.Entity.Number}###payment={Newtonsoft.Json.JsonConvert.SerializeObject(ev.Entity.Payments.Select(x => x.Type.Name).ToList())}");
                SendCheque(ev.Entity);
            }
        }
    }
}
