using Resto.Front.Api.Attributes.JetBrains;
using Resto.Front.Api.Attributes;
using System;
using Resto.Front.Api;
using System.Windows;
using Newtonsoft.Json;
using System.Windows.Controls;
using System.IO;
using System.Diagnostics;
using System.Net;
using System.Net.Security;
using System.Collections.Generic;
using System.ComponentModel;
using Resto.Front.Api.UI;
using Resto.Front.Api.Exceptions;
using System.Linq;
using System.Threading;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Extensions;
using System.Runtime.Remoting.Contexts;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Organization;
using System.Collections.ObjectModel;
using Resto.Front.Api.Data.Cheques;
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.S3.Transfer;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Assortment;
using System.Text.RegularExpressions;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Data.Screens;

namespace Resto.Front.Api.RalvoRio
{
    [PluginLicenseModuleId(ModuleId)]
    public partial class RalvoRio : IFrontPlugin, IDisposable, IObserver<EntityChangedEventArgs<IOrder>>, IObserver<IScreen>, IObserver<EntityChangedEventArgs<IDeliveryOrder>>
    {
        /// <summary>
        /// Licence module identifier handed to the PluginLicenseModuleId attribute on the class,
        /// which is why it has to stay a compile-time constant.
        /// </summary>
        public const int ModuleId = 21023018;

        /// <summary>
        /// Per-order records shared by every handler and by the static helpers, looked up by order
        /// id and backed by the file named in the constructor. Because it is static, constructing
        /// the class again would replace it for every handler.
        /// </summary>
        public static ListStorage<StorageItem> Storage { get; set; }
        /// <summary>
        /// Service client shared by all handlers; the constructor fills in its token, an optional
        /// proxy and the host and plug-in version fields. OrderStorning builds its own Api but
        /// copies the token and proxy from this one.
        /// </summary>
        public static Api API { get; set; }

        /// <summary>
        /// Every registration made in the constructor is pushed here, and Dispose pops them, so
        /// they are released in the reverse order of registration.
        /// </summary>
        private readonly Stack<IDisposable> subscriptions;
        /// <summary>
        /// Local HTTP endpoint for the waiter calls; it stays null unless its setting is on, which
        /// is why Dispose uses a null-conditional call.
        /// </summary>
        private HttpServer server;
        public static IDisposable button;
        /// <summary>
        /// Calls send_unprocessed every 60 seconds, first after 60 seconds, when offline sending is
        /// enabled; it is null otherwise.
        /// </summary>
        private Timer offline_sending_timer;
        /// <summary>
        /// Ticks every 60 seconds, and menu_upload uploads only when the current HH:mm matches
        /// menu_time_regex, so roughly one tick per matching minute does the work.
        /// </summary>
        private Timer upload_menu_timer;
        /// <summary>
        /// Built from the upload_menu_time setting with each '*' turned into the regex wildcard
        /// '.'. The match is not anchored, so the pattern may hit anywhere in the HH:mm text:
        /// '0*:00' matches 00:00 through 09:00, while '3:0' matches both 03:05 and 13:05.
        /// </summary>
        private Regex menu_time_regex;
        /// <summary>
        /// Stops both timers and the HTTP endpoint first, then the dispatcher this class may have
        /// started, then every host registration taken from the stack.
        /// </summary>
        public void Dispose()
        {
            offline_sending_timer?.Dispose();
            upload_menu_timer?.Dispose();
            server?.Dispose();
            ShutdownUiDispatcher();
            while (subscriptions.Count > 0)
            {
                subscriptions.Pop().Dispose();
            }
        }

        /// <summary>
        /// First active payment type registered under the discount processor's key, or null before
        /// the constructor creates the processor. It is a payment type, unlike Discount below,
        /// which is a discount type found by name.
        /// </summary>
        public static IPaymentType DiscountType
        {
            get
            {
                PluginContext.Log.Info("Getting discount");
                if (DiscountProcessor == null)
                {
                    PluginContext.Log.Info("Discount processor is null");
                    return null;
                }
                return PluginContext.Operations.GetActivePaymentTypes(DiscountProcessor.PaymentSystemKey).FirstOrDefault();
            }
        }
        /// <summary>
        /// Active payment type of the main processor, which Payment and NavigateToPaymentScreen add
        /// to orders as the bonus payment. It is null before the processor exists, or when the host
        /// reports no active type for its key.
        /// </summary>
        public static IPaymentType Main
        {
            get
            {
                PluginContext.Log.Info("Getting main");
                if (MainProcessor == null)
                {
                    PluginContext.Log.Info("Main processor is null");
                    return null;
                }
                return PluginContext.Operations.GetActivePaymentTypes(MainProcessor.PaymentSystemKey).FirstOrDefault();
            }
        }
        /// <summary>
        /// Created by the constructor in every case but registered with the host only when the
        /// host-discount setting is off, so DiscountType may find no active type for it.
        /// </summary>
        public static DrabeTorDiscountProcessor DiscountProcessor { get; set; }
        public static DrabeTorPaymentProcessor MainProcessor { get; set; }

        /// <summary>
        /// Discount type whose name equals the discount_type setting, looked up again on every
        /// read. It is null when the host returns no list or when no name matches, and several
        /// handlers read it more than once per call.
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
                return types.FirstOrDefault(a => a.Name == Properties.Settings.Default.discount_type);
            }
        }

        /// <summary>
        /// Storage and the API client are built before the try block, so a licence or registration
        /// failure still leaves them set. Inside the try, the dispatcher is started before anything
        /// is registered, because the handlers and buttons call
        /// Application.Current.Dispatcher.Invoke.
        /// </summary>
        public RalvoRio()
        {
            subscriptions = new Stack<IDisposable>();
            Storage = new ListStorage<StorageItem>("data.json");
            API = new Api();
            API.Token = Properties.Settings.Default.Token;
            if (!string.IsNullOrEmpty(Properties.Settings.Default.proxy_server))
            {
                API.Proxy = new WebProxy(Properties.Settings.Default.proxy_server, Properties.Settings.Default.proxy_port);
            }
            // ServicePointManager is process-wide, so these three settings apply to every HTTP
            // call in the host process, not only to this plug-in's. They expect 100-continue,
            // offer only TLS 1.2, and accept a server certificate only when it has no policy
            // errors.
            ServicePointManager.Expect100Continue = true;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => errors == SslPolicyErrors.None;
            PluginContext.Log.Info("DrabeTor Payment Type Initialization started.");
            // The plug-in version comes from this assembly's file version and the host version
            // from the integration API; both are stored on the shared client.
            string version = FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location).FileVersion;
            API.version_pos = PluginContext.Integration.GetApplicationVersion();
            API.version_plugin = version;

            try
            {
                InitializeUiDispatcher();

                // Both processors are created before anything is registered; a
                // PaymentSystemRegistrationException raised in this block shuts the plug-in down
                // at the end of the constructor.
                DiscountProcessor = new DrabeTorDiscountProcessor();
                MainProcessor = new DrabeTorPaymentProcessor();
                if (!Properties.Settings.Default.use_iiko_discounts)
                {
                    subscriptions.Push(PluginContext.Operations.RegisterPaymentSystem(DiscountProcessor));
                }
                subscriptions.Push(PluginContext.Operations.RegisterPaymentSystem(MainProcessor));


                subscriptions.Push(PluginContext.Notifications.BillChequePrinting.Subscribe(BillChequePrint));
                subscriptions.Push(PluginContext.Notifications.NavigatingToPaymentScreen.Subscribe(NavigateToPaymentScreen));
                subscriptions.Push(PluginContext.Notifications.OrderSplittedByCashRegisters.Subscribe(OrderSplit));
                // The cash cheque gets the same text that BillChequePrint would put under a
                // precheck, so the service estimate for the order runs again when the receipt
                // prints.
                subscriptions.Push(PluginContext.Notifications.CashChequePrinting.Subscribe(ctx => { return new CashCheque() { AfterCheque = BillChequePrint(ctx).AfterFooter }; }));
                // The class observes three streams itself: order changes, delivery order changes
                // (where a Closed status sends the purchase), and screen changes, which drive the
                // client overlay.
                subscriptions.Push(PluginContext.Notifications.OrderChanged.Subscribe(this));
                subscriptions.Push(PluginContext.Notifications.DeliveryOrderChanged.Subscribe(this));
                subscriptions.Push(PluginContext.Notifications.ScreenChanged.Subscribe(this));
                subscriptions.Push(PluginContext.Notifications.OrderStorned.Subscribe(OrderStorning));
                subscriptions.Push(PluginContext.Notifications.CafeSessionClosing.Subscribe(CafeSessionClosing));

                subscriptions.Push(PluginContext.Operations.AddButtonToOrderEditScreen("DrabeTor", ButtonClick));
                subscriptions.Push(PluginContext.Operations.AddButtonToPluginsMenu("DrabeTor - выгрузить меню", MenuButtonClick));
                subscriptions.Push(PluginContext.Operations.AddButtonToPluginsMenu("DrabeTor: Информация о клиенте", ShowInfo));
                // Each LoyaltyExchange operation receives a JSON request in Item1 and returns a
                // string. On failure Status returns null, Payment and Checkin return an error
                // object, and Sms lets the exception through.
                subscriptions.Push(PluginContext.Operations.RegisterExternalOperation<string, string>("LoyaltyExchange", "LoyaltySettings", LoyaltySettings));
                subscriptions.Push(PluginContext.Operations.RegisterExternalOperation<string, string>("LoyaltyExchange", "Checkin", Checkin));
                subscriptions.Push(PluginContext.Operations.RegisterExternalOperation<string, string>("LoyaltyExchange", "LoyaltyStatus", Status));
                subscriptions.Push(PluginContext.Operations.RegisterExternalOperation<string, string>("LoyaltyExchange", "Payment", Payment));
                subscriptions.Push(PluginContext.Operations.RegisterExternalOperation<string, string>("LoyaltyExchange", "Sms", Sms));
                // Sync receives a whole StorageItem as JSON and replaces the stored record for its
                // order, removing the old one first so the received record supersedes it rather
                // than sitting beside it. Item4 is only logged, as the sender.
                subscriptions.Push(
                    PluginContext.Operations.RegisterExternalOperation<string, string>("Resto.Front.Api.RalvoRio", "Sync", ctx =>
                    {
                        PluginContext.Log.Info("Got data from " + ctx.Item4 + ": " + ctx.Item1);
                        var data = JsonConvert.DeserializeObject<StorageItem>(ctx.Item1);
                        RalvoRio.Storage.RemoveData(data.orderId);
                        RalvoRio.Storage.AddData(data, false);
                        // Saved for that order only, with false as the second argument, while most
                        // other handlers here pass true.
                        RalvoRio.Storage.Save(data.orderId, false);
                        return "";
                    }));
               

                // The endpoint listens on server_port and hands each request to
                // Server_ProcessRequest.
                if (Properties.Settings.Default.use_iikowaiter)
                {
                    server = new HttpServer(20);
                    server.ProcessRequest += Server_ProcessRequest;
                    server.Start(Properties.Settings.Default.server_port);
                }

                if (Main != null)
                {
                    PluginContext.Log.Info(Main.Name + $" ({Main.Id})");
                }
                if (Properties.Settings.Default.use_offline_sending)
                {
                    offline_sending_timer = new Timer(send_unprocessed, null, TimeSpan.FromSeconds(60), TimeSpan.FromSeconds(60));
                }
                if(Properties.Settings.Default.upload_menu)
                {
                    upload_menu_timer = new Timer(menu_upload, null, TimeSpan.FromSeconds(60), TimeSpan.FromSeconds(60));
                    menu_time_regex = new Regex(Properties.Settings.Default.upload_menu_time.Replace("*", "."));
                }


            }
            catch (LicenseRestrictionException e)
            {
                // Licence and registration failures both log and shut the plug-in down; any other
                // exception leaves the constructor and reaches the host.
                PluginContext.Log.Warn(e.Message);
                PluginContext.Shutdown("Not inited");
            }
            catch (PaymentSystemRegistrationException e)
            {
                PluginContext.Log.WarnFormat("Payment system  wasn't registered. Reason: {0}", e.Message);
                PluginContext.Shutdown("Not inited");
            }
        }

        /// <summary>
        /// The timer passes null as state, so it uploads only in matching minutes. MenuButtonClick
        /// passes true, which forces an upload whatever the time and even when scheduling is off.
        /// Both files are regenerated on each upload, and any failure is logged so the timer keeps
        /// running.
        /// </summary>
        private void menu_upload(object state)
        {
            try
            {
                // Local 24-hour time such as 09:05, which is the text the upload_menu_time pattern
                // is matched against.
                var time = DateTime.Now.ToString("HH:mm");
                // menu_time_regex is null when scheduled uploads are off; the '== true' turns that
                // case into false instead of throwing.
                if (state != null || menu_time_regex?.Match(time).Success == true)
                {
                    PluginContext.Log.Info($"Time {time} matches regex {Properties.Settings.Default.upload_menu_time}");
                    var configsS3 = new AmazonS3Config();
                    configsS3.ServiceURL = Properties.Settings.Default.s3_url;
                    // SendFile logs its own errors, so a failed first upload does not stop the
                    // second.
                    var paths = GenerateMenuFiles();
                    PluginContext.Log.Info($"Upload files {paths.Item1}, {paths.Item2}");
                    SendFile(configsS3, paths.Item1);
                    SendFile(configsS3, paths.Item2);
                }
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
            }
        }

        /// <summary>
        /// Opens a new client for each file and disposes it when done. The object key is the bare
        /// file name, so every upload of the same file lands under the same key in the bucket. The
        /// async put is waited on synchronously with 15-second timeouts, and errors are logged
        /// rather than thrown.
        /// </summary>
        private static void SendFile(AmazonS3Config configsS3, string path1)
        {
            PluginContext.Log.Info($"Send file {path1}");
            using AmazonS3Client client = new AmazonS3Client(Properties.Settings.Default.key_name, Properties.Settings.Default.key_value, configsS3);
            try
            {
                String bucketName = Properties.Settings.Default.bucket_name;
                String keyName = Properties.Settings.Default.key_name;
                var putRequest = new PutObjectRequest
                {
                    BucketName = bucketName,
                    Key = Path.GetFileName(path1),
                    FilePath = path1,
                    Timeout = TimeSpan.FromSeconds(15),
                    ReadWriteTimeout = TimeSpan.FromSeconds(15),
                };
                var response = client.PutObjectAsync(putRequest).Result;
                PluginContext.Log.Info($"Successfully uploaded {keyName} to {bucketName}. ETag: {response.ETag}");
            }
            catch (AmazonS3Exception e)
            {
                PluginContext.Log.Error(e.ToString());
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
            }
        }

        /// <summary>
        /// Passes a non-null state so that menu_upload skips the time check.
        /// </summary>
        private void MenuButtonClick(ValueTuple<IViewManager, IReceiptPrinter> value)
        {
            menu_upload(true);
        }

        /// <summary>
        /// Writes the menu tree and the stop list as indented JSON into the host's data storage
        /// folder, names both files after the restaurant's CrmId, and returns their paths in that
        /// order. Both files are overwritten on each call.
        /// </summary>
        private ValueTuple<string, string> GenerateMenuFiles()
        {
            var menu = PluginContext.Operations.GetHierarchicalMenu();
            var sl = PluginContext.Operations.GetStopListProductsRemainingAmounts();
            var o = GetMenu(null, menu.ProductGroups, menu.Products);
            var restaurant = PluginContext.Operations.GetHostRestaurant();
            var file_name = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), restaurant.CrmId + "_menu.json");
            var stoplist_name = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), restaurant.CrmId + "_stoplist.json");
            PluginContext.Log.Info(file_name);
            // The queries inside GetMenu's result are deferred, so their host calls for modifiers,
            // sizes and prices run here, during serialization. ReferenceLoopHandling.Ignore leaves
            // out any property that would lead back to an object already being written.
            File.WriteAllText(file_name, JsonConvert.SerializeObject(o, new JsonSerializerSettings()
            {
                ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
                Formatting = Formatting.Indented

            }));
            // Each stop-list entry is keyed by a product and size pair; the output flattens it
            // into ProductId, ProductSize and the remaining Amount.
            File.WriteAllText(stoplist_name, JsonConvert.SerializeObject(sl.Select(x => new {
                ProductId = x.Key.Product,
                ProductSize = x.Key.ProductSize,
                Amount = x.Value
            }), new JsonSerializerSettings()
            {
                ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
                Formatting = Formatting.Indented
            }));
            return (file_name, stoplist_name);
        }


        /// <summary>
        /// Builds one node of the menu tree: the group (null at the root), its sellable products,
        /// and one child node for each group in productGroups, recursing into each group's own
        /// children and products. A product is kept only when it is active, included in at least
        /// one menu section and of type Good, and simple modifiers get the same active and section
        /// filter.
        /// </summary>
        private object GetMenu(IProductGroup group, IReadOnlyList<IProductGroup> productGroups, IReadOnlyList<IProduct> products)
        {
            // prices is null for a product without a scale; otherwise it holds one entry for each
            // scale size not disabled for the product, priced at the current time.
            var tuple = new
            {
                group = group,
                products = products.Where(x => x.IsActive && x.GetIncludedInMenuSections().Count > 0 && x.Type == ProductType.Good)
                .Select(x => new
                {
                    product = x,
                    group_modifiers = x.GetGroupModifiers(),
                    simple_modifiers = x.GetSimpleModifiers().Where(y => y.Product.IsActive && y.Product.GetIncludedInMenuSections().Count > 0),
                    prices = x.Scale == null ? null : PluginContext.Operations
                            .GetProductScaleSizes(x.Scale)
                            .Where(size => !PluginContext.Operations
                                .GetDisabledSizesByProduct(x)
                                .Any(a => a.Id == size.Id))
                            .Select(size => new
                            {
                                size = size,
                                price = PluginContext.Operations.GetPrice(x, size, null, DateTime.Now)
                            })
                }),
                child_groups = new List<object>()
            };
            // The recursion ends at groups that report no child groups.
            foreach (var p in productGroups)
            {
                tuple.child_groups.Add(GetMenu(p, p.GetChildGroups(), p.GetChildProducts()));
            }
            return tuple;
        }

        /// <summary>
        /// Delivery-order button: it forwards only the order, the operation service and the view
        /// manager to the common handler, with the IDeliveryOrder passed as the IOrder.
        /// </summary>
        private void ButtonClick(ValueTuple<IDeliveryOrder, IOperationService, IViewManager, (Guid order_id, string phone, bool useDefaultCardIfExists, string manual_input)> args)
        {
            {
                var (order_id, phone, use_default, manual_input) = args.Item4;
                ButtonClick((args.Item1, args.Item2, args.Item3));
            }
        }

        /// <summary>
        /// Recomputes the write-off estimate for an order that already has a client record, and
        /// reports the name, phone, birth date, balance, maximum write-off and discount as JSON. It
        /// returns null when the order has no record and on any error. A missing or differently
        /// typed service reply also gives null, because it fails at the first dereference.
        /// </summary>
        private string Status(ValueTuple<string, string, int, Guid> ctx)
        {
            PluginContext.Log.Info("Status " + ctx.Item1);
            try
            {
                LoyaltyCheckinRequest request = Newtonsoft.Json.JsonConvert.DeserializeObject<LoyaltyCheckinRequest>(ctx.Item1);
                var order = PluginContext.Operations.GetOrderById(request.orderId);
                string legal_name = GetLegalName(order.Id);
                var data = Storage.GetData(order.Id);
                if (data == null)
                {
                    return null;
                }
                var response = data.response;
                // The order is read again by id, so the request reflects the order as it stands
                // now.
                WriteOffRequestRequest request1 = Helper.PrepareWriteOffRequest(PluginContext.Operations.GetOrderById(order.Id), response, null, legal_name);
                var resp_write_off = API.send(request1, true) as WriteOffRequestResponse;
                // The new estimate is kept on the in-memory record.
                data.write_off = resp_write_off;
                return (Newtonsoft.Json.JsonConvert.SerializeObject(new
                {
                    client = response.name,
                    phone = response.phone,
                    birth_date = response.birth_date,
                    balance = new
                    {
                        current_balance = response.balance,
                        max_write_off = resp_write_off.write_off_available,
                        confirmation_required = response.write_off_confirmation_required
                    },
                    discount = resp_write_off.total_discount_drabetor
                }));

            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
                return null;
            }
        }
        /// <summary>
        /// Wrapper that logs the raw request and turns any exception, including a missing order or
        /// record, into an error object carrying the exception's message.
        /// </summary>
        private string Payment(ValueTuple<string, string, int, Guid> ctx)
        {

            try
            {
                PluginContext.Log.Info(ctx.Item1);

                return Payment(Newtonsoft.Json.JsonConvert.DeserializeObject<LoyaltyCheckinRequest>(ctx.Item1));
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
                return Newtonsoft.Json.JsonConvert.SerializeObject(new
                {
                    error = true,
                    error_message = e.Message
                });
            }
        }

        /// <summary>
        /// Records a bonus write-off: it recomputes the estimate and rejects a sum above
        /// write_off_available. When the client's write-off needs confirmation, it also checks
        /// request.sms_code against the code that Sms sent. On success the sum becomes data.write,
        /// storage is saved, and the sum is added to the order as a Main payment. Example: with 150
        /// available, a request for 200 is refused, while 100 gives data.write = 100 and a payment
        /// of 100.
        /// </summary>
        private static string Payment(LoyaltyCheckinRequest request)
        {
            PluginContext.Log.Info("Payment " + Newtonsoft.Json.JsonConvert.SerializeObject(request));
            var order = PluginContext.Operations.GetOrderById(request.orderId);
            var data = Storage.GetData(order.Id);
            string legal_name = GetLegalName(order.Id);
            WriteOffRequestRequest request1 = Helper.PrepareWriteOffRequest(PluginContext.Operations.GetOrderById(order.Id), data.response, null, legal_name);
            var resp_write_off = API.send(request1, true) as WriteOffRequestResponse;
            data.write_off = resp_write_off;
            // The '== true' treats a null confirmation flag as not required.
            if (data.response.write_off_confirmation_required == true)
            {
                PluginContext.Log.Info("Check sms");
                // The limit is checked before the code, so an over-limit request fails without the
                // SMS code being checked.
                if (request.sum > data.write_off.write_off_available)
                {
                    return Newtonsoft.Json.JsonConvert.SerializeObject(new
                    {
                        error = true,
                        error_message = "Максимальное количество бонусов к оплате: " + data.write_off.write_off_available
                    });
                }
                // A wrong code returns an error with an empty message.
                if (!API.VerifyConfirmationCode(data.response.phone, request.sms_code))
                {
                    return Newtonsoft.Json.JsonConvert.SerializeObject(new
                    {
                        error = true,
                        error_message = ""
                    });
                }
                else
                {
                    PluginContext.Log.Info("Addings sum");

                    data.write = request.sum;
                    // Storage is saved before the payment is added, so data.write stays recorded
                    // even if SetType then reports an error.
                    Storage.Save(null, true);
                    // SetType returns error text; only a non-empty text is reported back as an
                    // error.
                    var error_message = Helper.SetType(Main, order.Id, request.sum, request.sum, request.sum, PluginContext.Operations);
                    if (!String.IsNullOrEmpty(error_message))
                    {

                        return Newtonsoft.Json.JsonConvert.SerializeObject(new
                        {
                            error = true,
                            error_message = error_message
                        });
                    }
                    else
                    {
                        return Newtonsoft.Json.JsonConvert.SerializeObject(new
                        {
                            error = false
                        });
                    }
                }
            }
            else
            {

                PluginContext.Log.Info("Addings sum");
                // Without confirmation, only the limit is checked.
                if (request.sum > data.write_off.write_off_available)
                {
                    return Newtonsoft.Json.JsonConvert.SerializeObject(new
                    {
                        error = true,
                        error_message = "Максимальное количество бонусов к оплате: " + data.write_off.write_off_available
                    });
                }
                else
                {
                    data.write = request.sum;
                    Storage.Save(null, true);

                    var error_message = Helper.SetType(Main, order.Id, request.sum, request.sum, request.sum, PluginContext.Operations);
                    if (!String.IsNullOrEmpty(error_message))
                    {

                        return Newtonsoft.Json.JsonConvert.SerializeObject(new
                        {
                            error = true,
                            error_message = error_message
                        });
                    }
                    else
                    {
                        return Newtonsoft.Json.JsonConvert.SerializeObject(new
                        {
                            error = false
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Sends a confirmation code to the phone on the order's record, which Payment checks
        /// later. It returns an empty string and has no catch, so a bad request or a missing record
        /// reaches the caller as an exception.
        /// </summary>
        private string Sms(ValueTuple<string, string, int, Guid> ctx)
        {
            LoyaltyCheckinRequest request = Newtonsoft.Json.JsonConvert.DeserializeObject<LoyaltyCheckinRequest>(ctx.Item1);
            var order = PluginContext.Operations.GetOrderById(request.orderId);
            var data = Storage.GetData(order.Id);
            API.SendConfirmationCode(data.response.phone, false);
            return "";
        }

        /// <summary>
        /// Wrapper that serializes the CheckinResponse and turns any exception into an error
        /// object.
        /// </summary>
        private string Checkin(ValueTuple<string, string, int, Guid> ctx)
        {
            PluginContext.Log.Info("Checkin " + ctx.Item1);
            try
            {
                return Newtonsoft.Json.JsonConvert.SerializeObject(Checkin(Newtonsoft.Json.JsonConvert.DeserializeObject<LoyaltyCheckinRequest>(ctx.Item1)));
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
                return Newtonsoft.Json.JsonConvert.SerializeObject(new
                {
                    error = true,
                    error_message = e.Message
                });
            }
        }

        /// <summary>
        /// Attaches a client to an order from an external request. It looks the client up by
        /// request.number, updates or creates the order's record, links the client to the order and
        /// refreshes the overlay. It then requests an estimate with the promocode and applies the
        /// returned discount. fixed_write_off_value is set so that NavigateToPaymentScreen keeps a
        /// bonus amount chosen through Payment instead of resetting it to the available maximum.
        /// </summary>
        private static CheckinResponse Checkin(LoyaltyCheckinRequest request)
        {
            PluginContext.Log.Info("Checkin " + Newtonsoft.Json.JsonConvert.SerializeObject(request));
            var order = PluginContext.Operations.GetOrderById(request.orderId);
            var number = request.number;
            // number is passed by ref and may be replaced by the lookup, so the stored identifier
            // is the value GetCardExec settled on. The operator name falls back from waiter to
            // cashier to '-'.
            var response = Helper.GetCardExec(null, request.orderId, null, order?.Waiter?.Name ?? order?.Cashier?.Name ?? "-", ref number, false);
            // A failed or missing lookup returns an error response and leaves storage untouched.
            if (response == null || !response.success)
            {
                return new CheckinResponse()
                {
                    error = true,
                    error_message = "Клиент не найден"
                };
            }
            string legal_name = GetLegalName(order.Id);
            var data = Storage.GetData(order.Id);
            if (data != null)
            {
                data.response = response;
                data.sale_channel = request.sale_channel;
                data.fixed_write_off_value = true;
            }
            else
            {
                data = new StorageItem()
                {
                    response = response,
                    orderId = order.Id,
                    legal_name = legal_name,
                    identifier = number,
                    sale_channel = request.sale_channel,
                    fixed_write_off_value = true
                };
                Storage.AddData(data, true);
            }
            Helper.AddClient(order.Id, data, response);
            ToggleUserPoints(data);


            WriteOffRequestRequest request1 = Helper.PrepareWriteOffRequest(PluginContext.Operations.GetOrderById(order.Id), response, null, legal_name);
            request1.promocode = request.promocode;
            var resp_write_off = API.send(request1, true) as WriteOffRequestResponse;

            // The discount from the estimate is applied to the order before the record is updated
            // with that estimate.
            var error_message = Helper.SetType(Discount, order.Id, resp_write_off.total_discount_drabetor, resp_write_off.total_discount_drabetor, resp_write_off.total_discount_drabetor, PluginContext.Operations);

            data.write_off = resp_write_off;
            data.sale_channel = request.sale_channel;

            return new CheckinResponse()
            {
                client = new
                {
                    surname = response.surname,
                    name = response.name,
                    birth_date = response.birth_date,
                    phone = response.phone
                },
                balance = new
                {
                    current_balance = response.balance,
                    max_write_off = resp_write_off.write_off_available,
                    confirmation_required = response.write_off_confirmation_required
                },
                discount = resp_write_off.total_discount_drabetor
            };

        }

        /// <summary>
        /// Tells the caller which inputs to offer: card input follows the
        /// manual_input_identificator setting, and manual input is always on.
        /// </summary>
        private string LoyaltySettings(ValueTuple<string, string, int, Guid> arg)
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(new
            {
                enabled_client_card_input = Properties.Settings.Default.manual_input_identificator,
                enabled_manual_input = true,
                manual_input_env_name = "DrabeTor"
            });
        }

        /// <summary>
        /// Debounced handler: it does nothing unless the current screen shows an order and at least
        /// one second has passed since order_changed_time. It sets that time to DateTime.MaxValue
        /// before acting, so later calls skip until a new time is stored. Example: with the time
        /// set to 12:00:00.0, a call at 12:00:00.5 skips, and a call at 12:00:01.2 reruns the
        /// payment-screen logic once.
        /// </summary>
        private void order_changed(object state)
        {
            try
            {
                
                if (!(screen is IScreenWithOrder))
                {
                    return;
                }
              
                // DateTime.MaxValue means nothing is pending, since it is never at or before now.
                if (order_changed_time <= DateTime.Now)
                {
                    if (DateTime.Now.Subtract(order_changed_time) >= TimeSpan.FromSeconds(1))
                    {
                        try
                        {
                            order_changed_time = DateTime.MaxValue;
                            PluginContext.Log.Info("Order changed");
                            // Reruns NavigateToPaymentScreen on the current order with no point of
                            // sale and no context, so the record keeps its legal name and no
                            // cheque info is set.
                            PluginContext.Operations.TryEditCurrentOrder(ctx =>
                            {
                                PluginContext.Log.Info("Try edit current order");
                                NavigateToPaymentScreen((ctx.Item1, null, ctx.Item2, ctx.Item3, null));
                            });

                        }
                        catch (Exception e)
                        {
                            PluginContext.Log.Error(e.ToString());
                        }
                        

                    }
                }
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
            }
        }

        /// <summary>
        /// Applies the plug-in's flexible-sum discount unless the first applied discount is already
        /// of that type with the same sum, or the order is in precheck. It clears the old plug-in
        /// discount, syncs the reserve's guest count, then adds a new discount only for a positive
        /// sum. Example: with 50 applied, asking for 50 returns at once, while asking for 0 clears
        /// the discount and adds nothing. Only the first applied discount is compared, so a
        /// matching discount further down the list is removed and added again.
        /// </summary>
        public static void SetDiscount(decimal discount_sum, IOrder order, IOperationService os)
        {
            PluginContext.Log.Info("Discounts: " + Newtonsoft.Json.JsonConvert.SerializeObject(order.AppliedDiscounts, new JsonSerializerSettings() { ReferenceLoopHandling = ReferenceLoopHandling.Ignore }));
            var discount = order.AppliedDiscounts.FirstOrDefault();
            if (discount != null && discount.Discount.DiscountType.Id == Discount.Id && discount.DiscountSum == discount_sum)
            {
                PluginContext.Log.Info("Скидка уже присутствует");
                return;
            }

            if(order.Status == OrderStatus.Bill)
            {
                return;
            }

            ClearDiscount(os, order);
            order = ValidateReserve(os, order);

            PluginContext.Log.Info("SetDiscount sum: " + discount_sum);
            PluginContext.Log.Info("DiscountType: " + Discount?.Name);

            try
            {
                if (discount_sum > 0)
                {
                    // The order is read again by id, so the discount is added to the order as it
                    // stands after the clear and the guest change.
                    os.AddFlexibleSumDiscount(discount_sum, Discount, PluginContext.Operations.GetOrderById(order.Id), os.AuthenticateByPin("PIN_PLACEHOLDER"));
                }
            }
            catch (EntityUsingException ex)
            {
                PluginContext.Log.Error(ex.Message);
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
            }
        }

        /// <summary>
        /// When the reserve's guest count differs from the number of guests on the order, it sets
        /// the reserve to the order's count. It then copies the reserve's new count to the order's
        /// estimated guests and returns the order read again; otherwise the order comes back
        /// unchanged. Example: an order with 3 guests and a reserve for 2 ends with both counts at
        /// 3.
        /// </summary>
        private static IOrder ValidateReserve(IOperationService os, IOrder order)
        {
            var reserve = order.Reserve;
            PluginContext.Log.Info($"Order guests count: {order.Guests.Count}, reserver guest count: {reserve.GuestsCount}");

            if (reserve.GuestsCount != order.Guests.Count)
            {
                os.ChangeReserveGuestsCount(order.Guests.Count, reserve, os.AuthenticateByPin("PIN_PLACEHOLDER"));
                os.ChangeEstimatedOrderGuestsCount(PluginContext.Operations.GetReserveById(order.Reserve.Id).GuestsCount, PluginContext.Operations.GetOrderById(order.Id), os.AuthenticateByPin("PIN_PLACEHOLDER"));
                order = PluginContext.Operations.GetOrderById(order.Id);
            }

            return order;
        }

        /// <summary>
        /// Removes the first applied discount of the plug-in's type from the order, read again by
        /// id, unless the order is in precheck or closed. Only one such discount goes per call, and
        /// errors are logged, not thrown.
        /// </summary>
        internal static void ClearDiscount(IOperationService os, IOrder order)
        {
            try
            {
                order = PluginContext.Operations.GetOrderById(order.Id);
                if (order.Status == OrderStatus.Bill || order.Status == OrderStatus.Closed)
                {
                    return;
                }
                PluginContext.Log.Info("ClearDiscount");
                if (order.AppliedDiscounts.FirstOrDefault(a => a.Discount.DiscountType.Id == Discount.Id)?.Discount != null)
                {
                    os.DeleteDiscount(order.AppliedDiscounts.FirstOrDefault(a => a.Discount.DiscountType.Id == Discount.Id)?.Discount, PluginContext.Operations.GetOrderById(order.Id), os.AuthenticateByPin("PIN_PLACEHOLDER"));
                }
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
            }
        }

        /// <summary>
        /// Maps the point of sale that the host would take the order to onto a legal name, using
        /// the legal_mapping entries of the form 'point-of-sale name|legal name'; the first entry
        /// with a matching name wins. It returns null for orders that are neither new nor in
        /// precheck, when nothing matches, and on any error. Example: with entries 'Bar|A' and
        /// 'Bar|B', a Bar order yields 'A'. An entry 'Bar' with no '|' throws on [1], which is
        /// logged and gives null.
        /// </summary>
        public static string GetLegalName(Guid order)
        {
            string legal_name = null;
            try
            {
                if (PluginContext.Operations.GetOrderById(order).Status != OrderStatus.New && PluginContext.Operations.GetOrderById(order).Status != OrderStatus.Bill)
                {
                    return null;
                }
                // A null point of sale gives a null name, which no entry can match.
                var pos_name = PluginContext.Operations.NeedToSplitOrderBeforePayment(PluginContext.Operations.GetOrderById(order)).PointOfSale?.Name;
                PluginContext.Log.Info("Pos name: " + pos_name);
                foreach (string i in Properties.Settings.Default.legal_mapping)
                {
                    if (i.Split('|')[0] == pos_name)
                    {
                        legal_name = i.Split('|')[1];
                        PluginContext.Log.Info("Legal_name" + legal_name);
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
            }
            return legal_name;
        }
        /// <summary>
        /// Same lookup for an order already in hand, without reading it again by id.
        /// </summary>
        public static string GetLegalName(IOrder order)
        {
            string legal_name = null;
            try
            {
                if (order.Status != OrderStatus.New && order.Status != OrderStatus.Bill)
                {
                    return null;
                }
                var pos_name = PluginContext.Operations.NeedToSplitOrderBeforePayment(order).PointOfSale?.Name;
                PluginContext.Log.Info("Pos name: " + pos_name);
                foreach (string i in Properties.Settings.Default.legal_mapping)
                {
                    if (i.Split('|')[0] == pos_name)
                    {
                        legal_name = i.Split('|')[1];
                        PluginContext.Log.Info("Legal_name" + legal_name);
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
            }
            return legal_name;
        }

        /// <summary>
        /// Same mapping applied directly to a point of sale, with no order status check; a null
        /// point of sale gives null.
        /// </summary>
        public static string GetLegalName(IPointOfSale pos)
        {
            if(pos == null)
            {
                return null;
            }
            string legal_name = null;
            try
            {
                var pos_name = pos.Name;
                PluginContext.Log.Info("Pos name: " + pos_name);
                foreach (string i in Properties.Settings.Default.legal_mapping)
                {
                    if (i.Split('|')[0] == pos_name)
                    {
                        legal_name = i.Split('|')[1];
                        PluginContext.Log.Info("Legal_name" + legal_name);
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
            }
            return legal_name;
        }
        /// <summary>
        /// Same mapping keyed by a plain name, such as a kitchen's, with no status check; a null
        /// name gives null.
        /// </summary>
        public static string GetLegalName(string kitchen)
        {
            if (kitchen == null)
            {
                return null;
            }
            string legal_name = null;
            try
            {
                var pos_name = kitchen;
                PluginContext.Log.Info("kitchen name: " + pos_name);
                foreach (string i in Properties.Settings.Default.legal_mapping)
                {
                    if (i.Split('|')[0] == pos_name)
                    {
                        legal_name = i.Split('|')[1];
                        PluginContext.Log.Info("Legal_name" + legal_name);
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
            }
            return legal_name;
        }

        /// <summary>
        /// Timer callback that retries purchases whose record has processed set to false, which is
        /// what SendCheque leaves after a failure. Records whose processed is still null, never
        /// attempted, are not picked up. Each order is tried separately so one failure does not
        /// stop the rest, and SendCheque ends the retries by marking a record processed once its
        /// tries count passes 10.
        /// </summary>
        private void send_unprocessed(object state)
        {
            var data = Storage.GetAllData().Where(a => a.processed == false).ToList();
            PluginContext.Log.Info("Not processed: " + data.Count);
            foreach (var d in data.ToList())
            {
                try
                {
                    OnCashRegisterChequePrinted(d.orderId);
                }
                catch (Exception e)
                {
                    PluginContext.Log.Error(e.ToString());
                }
            }
        }

        /// <summary>
        /// Handles the waiter endpoint, acting only on paths of the form
        /// orders/{orderId}/{command}. RawUrl is trimmed of slashes and split, so
        /// '/orders/{id}/checkin/' gives three parts, while a query string stays on the command and
        /// makes it unknown. Other paths and methods get 204, and a wrong part count or an unknown
        /// command gets 400. Any exception, such as an order id that is not a GUID, gets 500 with
        /// the exception's message.
        /// </summary>
        private void Server_ProcessRequest(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            try
            {
                PluginContext.Log.Info("Request: " + request.HttpMethod + " " + request.RawUrl);
                // Only the waiter app on this machine may call; others are refused.
                if (!request.IsLocal)
                {
                    SendAnswer(response, 403, null);
                    return;
                }
                if (request.HttpMethod == "POST" || request.HttpMethod == "GET" || request.HttpMethod == "DELETE")
                {
                    using (var reader = new StreamReader(request.InputStream))
                    {
                        var path = request.RawUrl.Trim('/');
                        var text = reader.ReadToEnd();
                        PluginContext.Log.Info("Path: " + path);
                        PluginContext.Log.Info(text);
                        if (path.StartsWith("orders"))
                        {
                            var parts = path.Split('/');
                            if (parts.Length != 3)
                            {
                                SendAnswer(response, 400, new
                                {
                                    error = "Неизвестная команда"
                                });
                                return;
                            }
                            var orderId = parts[1];
                            var command = parts[2];
                            PluginContext.Log.Info("Action: " + command + " orderId: " + orderId);
                            switch (command)
                            {
                                // POST checks a client in: it looks up the scanned value, links or
                                // creates a host client by phone, requests an estimate, applies
                                // its discount, stores the record and answers 204. Any other
                                // method, GET included, checks the client out.
                                case "checkin":
                                    if (request.HttpMethod == "POST")
                                    {
                                        var req = JsonConvert.DeserializeObject<CheckinRequest>(text);
                                        BuyerInfoResponse info = null;
                                        // A lookup failure or an empty result is answered with
                                        // status 200 and an error body, not with an error status.
                                        try
                                        {
                                            info = API.BuyerInfo(req.Value);
                                        }
                                        catch(Exception e)
                                        {
                                            PluginContext.Log.Error(e.ToString());
                                            SendAnswer(response, 200, new
                                            {
                                                error = "Гость не найден"
                                            });
                                            return;
                                        }

                                        if (info == null)
                                        {
                                            SendAnswer(response, 200, new
                                            {
                                                error = "Гость не найден"
                                            });
                                            return;
                                        }
                                        StorageItem data = new StorageItem()
                                        {
                                            orderId = Guid.Parse(orderId),
                                            response = info,
                                            identifier = req.Value
                                        };
                                        // Linking a host client is best effort: failures are
                                        // logged, and check-in goes on without data.client being
                                        // set.
                                        try
                                        {
                                            PluginContext.Log.Info("AddClient " + info.phone);
                                            var client = PluginContext.Operations.TryGetClientByPhone(info.phone, PluginContext.Operations.AuthenticateByPin("PIN_PLACEHOLDER"));
                                            if (client == null)
                                            {
                                                var name = info.name;
                                                // A client without a name is created under a fixed
                                                // placeholder name.
                                                if (String.IsNullOrWhiteSpace(name))
                                                    name = "Гость";
                                                client = PluginContext.Operations.CreateClient(Guid.NewGuid(), name, new List<PhoneDto>()
                                                                {
                                                                new PhoneDto()
                                                                {
                                                                    IsMain = true,
                                                                    PhoneValue = info.phone
                                                                }
                                                                }, null, DateTime.Now, PluginContext.Operations.AuthenticateByPin("PIN_PLACEHOLDER"));

                                            }
                                            PluginContext.Operations.AddClientToOrder(PluginContext.Operations.GetOrderById(Guid.Parse(orderId)), client, PluginContext.Operations.AuthenticateByPin("PIN_PLACEHOLDER"));
                                            data.client = client.Id;
                                        }
                                        catch (Exception e)
                                        {
                                            PluginContext.Log.Error(e.ToString());
                                        }
                                        // Unlike the other handlers, this request is prepared
                                        // without a legal name being passed.
                                        var write = Helper.PrepareWriteOffRequest(PluginContext.Operations.GetOrderById(Guid.Parse(orderId)), info);
                                        var write_off = API.send(write, true) as WriteOffRequestResponse;
                                        data.write_off = write_off;
                                        data.discount = write_off.total_discount_drabetor;
                                        Helper.SetType(Discount, Guid.Parse(orderId), write_off.total_discount_drabetor, write_off.total_discount_drabetor, write_off.total_discount_drabetor, PluginContext.Operations);
                                        // The record is stored before the 204 is sent, and the
                                        // overlay is refreshed after the answer.
                                        Storage.AddData(data, true);
                                        
                                        SendAnswer(response, 204, null);
                                        ToggleUserPoints(data);
                                    }
                                    else
                                    {
                                        // Check-out removes the record and, when one existed, its
                                        // client from the order, then hides the overlay by passing
                                        // null.
                                        var data = Storage.GetData(Guid.Parse(orderId));
                                        Storage.RemoveData(Guid.Parse(orderId));
                                        if (data != null)
                                            PluginContext.Operations.RemoveOrderClient(PluginContext.Operations.GetOrderById(Guid.Parse(orderId)), PluginContext.Operations.GetClientById(data.client), PluginContext.Operations.AuthenticateByPin("PIN_PLACEHOLDER"));
                                        SendAnswer(response, 204, null);
                                        ToggleUserPoints(null);
                                    }
                                    break;
                                // Reports a single loyalty program with a fresh random id on each
                                // call, an empty identifier, and the stored balance or 0 when the
                                // balance is null; an order without a record gets 204.
                                case "loyalty":
                                    var item = Storage.GetData(Guid.Parse(orderId));
                                    if (item != null)
                                        SendAnswer(response, 200,
                                            new
                                            {
                                                paymentCategories = new string[0],
                                                loyaltyPrograms = new List<object>()
                                                {
                                                    new
                                                    {
                                                        id = Guid.NewGuid(),
                                                        identifier = "",
                                                        balance = item.response.balance ?? (decimal)0
                                                    }
                                                }
                                            });
                                    else
                                        SendAnswer(response, 204, null);
                                    break;
                                // Requests a new estimate, passing the previous one, applies its
                                // discount to the order, and returns write_off_available as
                                // maxAmount; an order without a record gets 204.
                                case "paymentLimits":
                                    var item1 = Storage.GetData(Guid.Parse(orderId));
                                    if (item1 != null)
                                    {
                                        var write = Helper.PrepareWriteOffRequest(PluginContext.Operations.GetOrderById(Guid.Parse(orderId)), item1.response, item1.write_off);
                                        var write_off = API.send(write, true) as WriteOffRequestResponse;
                                        item1.write_off = write_off;
                                        item1.discount = write_off.total_discount_drabetor;
                                        Helper.SetType(Discount, Guid.Parse(orderId), write_off.total_discount_drabetor, write_off.total_discount_drabetor, write_off.total_discount_drabetor, PluginContext.Operations);
                                        SendAnswer(response, 200, new
                                        {
                                            maxAmount = item1.write_off.write_off_available
                                        });
                                    }
                                    else
                                        SendAnswer(response, 204, null);
                                    break;
                                default:
                                    SendAnswer(response, 400, new
                                    {
                                        error = "Неизвестная команда"
                                    });
                                    return;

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
                PluginContext.Log.Info(e.ToString());
                SendAnswer(response, 500, new
                {
                    error = e.Message
                });

            }

        }

        /// <summary>
        /// Sets the status, adds the JSON content type and writes the body, in that order, because
        /// headers can no longer change once body bytes are sent. For a body, disposing the writer
        /// already closes the stream; for a null body, the final Close is what ends the response.
        /// Errors while answering are only logged.
        /// </summary>
        private void SendAnswer(HttpListenerResponse response, int code, object resp)
        {
            try
            {

                PluginContext.Log.Info("HTTP CODE: " + code + ", BODY: " +
                    (resp == null ? "null" : JsonConvert.SerializeObject(resp)));
                response.StatusCode = code;

                if (resp != null)
                {
                    response.Headers.Add($"Content-Type", $"application/json");
                    using (var writer = new StreamWriter(response.OutputStream, System.Text.Encoding.UTF8))
                    {
                        writer.WriteLine(JsonConvert.SerializeObject(resp));
                    }
                }
                response.OutputStream.Close();
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
            }
        }

        /// <summary>
        /// Drops every record when the cafe session closes, then saves, so purchases still unsent
        /// at that point are no longer retried by the offline timer.
        /// </summary>
        private void CafeSessionClosing(ValueTuple<IReceiptPrinter, IViewManager> obj)
        {
            RalvoRio.Storage.RemoveAllData();
            RalvoRio.Storage.Save(null, true);
        }

        /// <summary>
        /// Handles a storno. A record never attempted (processed is null) is just removed, and an
        /// already canceled record is left alone. Otherwise the service is asked to cancel the
        /// purchase whose external_purchase_id is the order id, the same value SendCheque sent, and
        /// the record is saved whatever the answer.
        /// </summary>
        private void OrderStorning(ValueTuple<IOrder, Guid, IUser> ctx)
        {
            var data = RalvoRio.Storage.GetData(ctx.Item1.Id);
            if (data == null)
                return;
            if (!data.processed.HasValue)
            {
                Storage.RemoveData(ctx.Item1.Id);
                return;
            }
            if (data == null || data.canceled)
                return;
            // An unsent purchase is flagged at once, so it is never sent; a sent one once the
            // service confirms its cancel.
            data.canceled = data.processed == false;
            var order = ctx.Item1;

            PluginContext.Log.Info("On Order deleted " + order.Id);
            // A separate client carrying the shared token and proxy sends the cancel; its version
            // fields are not set.
            Api api = new Api();
            api.Token = Properties.Settings.Default.Token;
            api.Proxy = API.Proxy;
            CancelPurchaseRequest cancelRequest = new CancelPurchaseRequest();
            cancelRequest.external_purchase_id = (order.Id).ToString();
            if (api.send(cancelRequest, true)?.success == true)
                data.canceled = true;
            Storage.Save(order.Id, true);
        }

        /// <summary>
        /// Plug-ins menu action that finds a client through an input prompt and shows the client
        /// window without an order. When the window asks for a change, it checks an SMS code if
        /// registration needs it, sends the window's data, and reloads the client by the entered
        /// number; a rejected change shows the service's error. Exceptions caught on the dispatcher
        /// thread are rethrown on the calling thread and end up as an error message and a log
        /// entry.
        /// </summary>
        public void ShowInfo(ValueTuple<IViewManager, IReceiptPrinter> ctx)
        {
            try
            {
                string error_message = null;
                bool error = false;
                string number = null;
                // number starts null and is filled through ref by GetCardExec; the reload after a
                // change uses it.
                var info = Helper.GetCardExec(ctx.Item1, null, null, "", ref number);

                Application.Current.Dispatcher.Invoke(() =>
                {
                    try
                    {
                        UserWindow window = null;
                        WriteOffRequestResponse response = null;
                        window = new UserWindow(ref info, ref response, 0, API, "", null, ctx.Item1);

                        window.ShowDialog();
                        if (window.Actions == Actions.Change)
                        {

                            if (info.registration_confirmation_required)
                            {
                                Helper.VerifySms("Для подтверждения введите код из смс", ctx.Item1, info.phone, true);
                            }

                            var resp = API.send(window.Data, false);
                            if (resp.success)
                            {
                                info = API.BuyerInfo(number);
                            }
                            else
                            {
                                PluginContext.Operations.AddErrorMessage(resp.error_description ?? "Ошибка", "DrabeTor", TimeSpan.FromSeconds(5));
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
                });
                // A cancel without a message is rethrown as a cancel and a failure with its text;
                // both land in the outer catch.
                if (error)
                {
                    if (error_message == null)
                        throw new PaymentActionCancelledException();
                    else
                        throw new PaymentActionFailedException(error_message);
                }

            }
            catch (System.Exception e)
            {
                PluginContext.Operations.AddErrorMessage(e.Message, "DrabeTor");
                PluginContext.Log.Error(e.ToString());
            }
        }

        /// <summary>
        /// Client-binding flow behind the order button. Unless the order is in precheck and that is
        /// blocked, it takes a known identifier from the record or asks for one, looks the client
        /// up, and stores and links them. It then loops on the client window, each pass requesting
        /// an estimate and acting on the window's choice. Change loops again, WriteOff ends
        /// normally, and Cancel, Clear and Accrue end through exceptions. A finally saves the
        /// record, and the overlay is shown or hidden.
        /// </summary>
        private static void ButtonClick((IOrder, IOperationService, IViewManager) ctx)
        {
            if (Properties.Settings.Default.HideButtonOnPrecheque && ctx.Item1.Status == OrderStatus.Bill)
            {
                ctx.Item3.ShowOkPopup("Ошибка", "Заказ в пречеке");
                return;
            }
            // The legal name is looked up before switching to the UI thread and is used for any
            // record created below.
            var legal_name = GetLegalName(ctx.Item1.Id);
            Application.Current.Dispatcher.Invoke(() =>
            {
                PluginContext.Log.Info("ButtonClick!!!");
                try
                {

                    StorageItem data = Storage.GetData(ctx.Item1.Id);
                    string value = "";
                    if (data != null)
                    {
                        // A stored identifier is reused, falling back to the card number and then
                        // to the phone from the last lookup, so the operator is asked only when
                        // none of these is known.
                        value = data.identifier ?? data.response?.card_number ?? data.response?.phone;
                    }
                    if (String.IsNullOrEmpty(value))
                    {
                        // With manual input enabled, the extended dialog offers phone, card swipe
                        // and barcode; otherwise a card-only prompt is shown.
                        var result = Properties.Settings.Default.manual_input_identificator ? ctx.Item3.ShowExtendedInputDialog("Премиум бонус",
                            "Введите номер телефона или проведите картой",
                            new ExtendedInputDialogSettings()
                            {
                                EnablePhone = true,
                                EnableCardSlider = true,
                                EnableBarcode = true,
                                TabTitleBarcode = "Введите номер карты или код",
                                TabTitlePhone = "Введите номер телефона"
                            }) : ctx.Item3.ShowInputDialog("Считайте номер карты", InputDialogTypes.Card);
                        PluginContext.Log.Info("ResultData is " + JsonConvert.SerializeObject(result));
                        // Whichever result type came back supplies the value; an unrecognized or
                        // cancelled result leaves it null.
                        value = (result as CardInputDialogResult)?.Track2 ??
                                        (result as BarcodeInputDialogResult)?.Barcode ??
                                        (result as PhoneInputDialogResult)?.PhoneNumber ??
                                        (result as StringInputDialogResult)?.Result;

                    }

                    BuyerInfoResponse info = null;
                    try
                    {
                        if (!String.IsNullOrEmpty(value))
                        {
                            info = Helper.GetCardExec(ctx.Item3, ctx.Item1?.Id, null, ctx.Item1?.Waiter?.Name ?? ctx.Item1?.Cashier?.Name ?? "-", ref value);
                        }
                        // Unless loyalty without a client is allowed, a missing client ends the
                        // flow through the empty cancel catch, and storage changes only by the
                        // final save.
                        if (!Properties.Settings.Default.loyalty_without_client && info == null)
                        {
                            throw new PaymentActionCancelledException();
                        }
                        if (data != null)
                        {
                            data.response = info;
                            data.identifier = value;
                        }
                        else
                        {
                            data = new StorageItem()
                            {
                                response = info,
                                orderId = ctx.Item1.Id,
                                legal_name = legal_name,
                                identifier = value
                            };
                            RalvoRio.Storage.AddData(data, true);
                        }
                        Helper.AddClient(ctx.Item1.Id, data, info, ctx.Item2);

                        RalvoRio.ToggleUserPoints(data);
                        // The request is built once, so every pass of the loop sends the same
                        // request; a Change only refreshes info for the window.
                        WriteOffRequestRequest request1 = Helper.PrepareWriteOffRequest(PluginContext.Operations.GetOrderById(ctx.Item1.Id), info, null, legal_name);
                        bool flag = false;
                        do
                        {
                            flag = false;
                            // The reply is stored on the record even when it is null or
                            // unsuccessful.
                            var response = API.send(request1, true) as WriteOffRequestResponse;
                            data.write_off = response;
                            if (response != null && response.success)
                            {
                                data.discount = response.total_discount_drabetor;
                                string error_message = null;
                                bool error = false;
                                // This already runs on the dispatcher thread, so Invoke executes
                                // the body at once.
                                Application.Current.Dispatcher.Invoke(() =>
                                {
                                    try
                                    {
                                        UserWindow window = null;
                                        // info and response go in by ref, and the window may also
                                        // hand back a response and a promocode, which are read
                                        // just below.
                                        window = new UserWindow(ref info, ref response, ctx.Item1.ResultSum, API, ctx.Item1.Waiter?.Name ?? ctx.Item1.Cashier?.Name, ctx.Item1, ctx.Item3, Properties.Settings.Default.BlockWithdraw);
                                        window.ShowDialog();
                                        PluginContext.Log.Info("Action is " + window.Actions);
                                        PluginContext.Log.Info($"Promocode from data {data.promocode} promocode from windows {window?.Promocode}");
                                        response = window?.response ?? response;
                                        // An empty promocode from the window keeps the one already
                                        // on the record.
                                        data.promocode = String.IsNullOrEmpty(window?.Promocode) ? data.promocode : window.Promocode;
                                        if (window.Actions == Actions.Change)
                                        {

                                            // When the service requires the registration to be
                                            // confirmed, the SMS code is checked before the change
                                            // is sent.
                                            if (info.registration_confirmation_required)
                                            {
                                                Helper.VerifySms("Для подтверждения введите код из смс", ctx.Item3, info.phone, true);
                                            }

                                            var resp = API.send(window.Data, false);
                                            if (resp.success)
                                            {
                                                info = API.BuyerInfo(info.phone);
                                            }

                                            // Set even when the change fails, so the window opens
                                            // again after a new estimate.
                                            flag = true;
                                        }
                                        if (window.Actions == Actions.Cancel)
                                        {
                                            throw new PaymentActionCancelledException();
                                        }
                                        // Clear removes the record and nulls data and info. As a
                                        // result, the finally below applies a zero discount, and
                                        // the outer finally hides the overlay instead of
                                        // recreating a record.
                                        if (window.Actions == Actions.Clear)
                                        {
                                            RalvoRio.Storage.RemoveData(ctx.Item1.Id);
                                            data = null;
                                            info = null;
                                            flag = false;
                                            PluginContext.Operations.AddNotificationMessage("Привязка клиента сброшена. Выберите тип оплаты еще раз", "DrabeTor", TimeSpan.FromSeconds(5));
                                            throw new PaymentActionFailedException("Привязка клиента сброшена. Выберите тип оплаты еще раз");

                                        }
                                        // Accrue means earn only: there is no bonus write-off, the
                                        // discount from the window's estimate is applied, and a
                                        // cancel exception leaves the loop. The notification shows
                                        // the phone masked by CardUtils.MaskCardTrack.
                                        if (window.Actions == Actions.Accrue)
                                        {
                                            if (info != null)
                                            {
                                                PluginContext.Operations.AddNotificationMessage(String.Format("При оплате на карту {0} будут начислены бонусы. Баланс: {1}, Имя держателя карты: {2}", CardUtils.MaskCardTrack(info.phone), info.balance, info.name), "DrabeTor", TimeSpan.FromSeconds(5));
                                            }
                                            data.write = 0;
                                            data.discount = window?.response.total_discount_drabetor ?? 0;
                                            data.promocode = window?.Promocode ?? data.promocode;
                                            PluginContext.Log.Info("Got discount " + data.discount);
                                            flag = false;
                                            Helper.SetType(Discount, ctx.Item1.Id, data?.discount ?? 0, data?.discount ?? 0, data?.discount ?? 0, ctx.Item2);
                                            PluginContext.Log.Info("Current data is " + JsonConvert.SerializeObject(data));
                                            throw new PaymentActionCancelledException();
                                        }
                                        // WriteOff takes the full available amount as data.write,
                                        // which NavigateToPaymentScreen later adds as the Main
                                        // payment.
                                        if (window.Actions == Actions.WriteOff)
                                        {
                                            data.write = response.write_off_available;
                                            data.discount = response.total_discount_drabetor;
                                            data.write_off = response;
                                            PluginContext.Log.InfoFormat("Balance: {0}. Write off available: {1}, Discount: {2}", response.balance, response.write_off_available, data.discount);
                                            PluginContext.Operations.AddNotificationMessage(String.Format("Баланс: {0}. Доступно для списания: {1} с карты  {2}", response.balance, response.write_off_available, response.card_payment_available), "DrabeTor", TimeSpan.FromSeconds(Properties.Settings.Default.NotifyTime));
                                            flag = false;
                                        }

                                    }
                                    catch (PaymentActionCancelledException e)
                                    {
                                        PluginContext.Log.Info(e.ToString());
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
                                        // Runs after every window outcome, cancel and clear
                                        // included, so the order is set to the discount currently
                                        // on the record, or to zero when there is no record.
                                        Helper.SetType(Discount, ctx.Item1.Id, data?.discount ?? 0, data?.discount ?? 0, data?.discount ?? 0, ctx.Item2);
                                    }
                                });
                            }
                            else
                            {
                                // An unsuccessful or missing reply shows its error and leaves the
                                // loop.
                                PluginContext.Operations.AddErrorMessage(response?.error_description ?? "Покупатель не найден", "DrabeTor", TimeSpan.FromSeconds(5));
                                break;
                            }

                        } while (flag);
                    }
                    catch (PaymentActionCancelledException)
                    {

                    }
                    catch (Exception e)
                    {
                        PluginContext.Operations.AddWarningMessage(e.Message, "DrabeTor", TimeSpan.FromSeconds(5));
                        PluginContext.Log.Error(e.ToString());
                    }
                    finally
                    {
                        // The record is read again because Clear may have removed it. With a known
                        // client the record is refreshed or recreated; with none, the overlay is
                        // hidden.
                        if (info != null)
                        {
                            data = RalvoRio.Storage.GetData(ctx.Item1.Id);
                            if (data != null)
                            {
                                data.response = info;
                            }
                            else
                            {
                                RalvoRio.Storage.AddData(new StorageItem()
                                {
                                    response = info,
                                    orderId = ctx.Item1.Id,
                                    legal_name = legal_name
                                }, true);
                            }
                            RalvoRio.ToggleUserPoints(RalvoRio.Storage.GetData(ctx.Item1.Id));
                        }
                        else
                        {
                            ScreenHelper.Hide();
                        }
                    }

                }
                catch (System.Exception e)
                {
                    PluginContext.Log.Error(e.ToString());
                }
                finally
                {
                    // Saved for this order whatever happened above.
                    RalvoRio.Storage.Save(ctx.Item1.Id, true);
                }
            });
            
        }

        /// <summary>
        /// Sends the purchase for an order by id; send_unprocessed uses it for retries.
        /// </summary>
        public static Resto.Front.Api.Data.Cheques.CashCheque OnCashRegisterChequePrinted(Guid orderId)
        {
            return SendCheque(PluginContext.Operations.GetOrderById(orderId));
        }

        /// <summary>
        /// Sends an order's purchase to the service and marks the record processed after the first
        /// success, so later calls skip it; canceled records are skipped too. An order without a
        /// record is sent only when SendAllPayments is on, with a fresh record carrying its legal
        /// name. The lock on Helper.lock_object keeps the retry timer and other callers from
        /// sending at the same time. On success the service's text is returned for the cash cheque;
        /// on failure the record is marked for retry.
        /// </summary>
        private static Resto.Front.Api.Data.Cheques.CashCheque SendCheque(IOrder order)
        {
            lock (Helper.lock_object)
            {
                var id = order.Id;
                var data = RalvoRio.Storage.GetData(id);
                if (order == null)
                {
                    return null;
                }
                try
                {
                    PluginContext.Log.Info($"OnCashRegisterChequePrinted {id}, sendAllPayment: {Properties.Settings.Default.SendAllPayments}, order status is {order.Status}");
                    PluginContext.Log.Info("Data is " + (data == null ? "null" : JsonConvert.SerializeObject(data)));
                    if (data != null && data.processed == true)
                        return null;
                    if (data?.canceled == true) return null;

                    if (data == null && !Properties.Settings.Default.SendAllPayments)
                    {
                        return null;
                    }

                    // The record is added and then read back, so the rest of the method works on
                    // the stored instance.
                    if (data == null)
                    {
                        PluginContext.Log.Info("OnCashRegisterChequePrinted No data, add data");
                        RalvoRio.Storage.AddData(new StorageItem()
                        {
                            orderId = id,
                            legal_name = GetLegalName(order)
                        }, true);
                        data = RalvoRio.Storage.GetData(id);
                    }
                    if (data == null)
                    {
                        return null;
                    }

                    var discount = order.AppliedDiscounts.FirstOrDefault(x => x.Discount.DiscountType.Id == Discount?.Id);
                    // Cheque lines come from Helper.GetCheque, using the record's legal name and
                    // the plug-in's applied discount, if there is one.
                    var cheque = Helper.GetCheque(order, data.legal_name, discount);
                    PluginContext.Log.Info("GetCheque " + Newtonsoft.Json.JsonConvert.SerializeObject(cheque));
                    PurchaseRequest request = new PurchaseRequest();
                    request.cashier_name = order.Cashier?.Name;
                    request.phone = data?.response?.phone;
                    request.write_off_bonus = 0;
                    request.external_purchase_id = order.Id.ToString();
                    request.table = order.Tables.FirstOrDefault()?.Number.ToString();
                    // With the setting on, the channel is 'in_institution', or 'delivery' for
                    // delivery orders; a channel stored by Checkin overrides both.
                    if (Properties.Settings.Default.use_sale_channel)
                    {
                        request.sale_channel = "in_institution";
                        if (order is IDeliveryOrder)
                        {
                            request.sale_channel = "delivery";
                        }
                    }
                    if (!String.IsNullOrEmpty(data.sale_channel))
                    {
                        request.sale_channel = data.sale_channel;
                    }

                    var type = order.Payments.FirstOrDefault(a => a.Type.Id == Discount?.Id);
                    // The plug-in discount amount comes from the first source that has one: a
                    // payment of the Discount type, then an applied discount of that type, then a
                    // payment discount of that type, else 0. Example: a payment of 120 of that
                    // type gives 120, even if an applied discount of 80 also exists.
                    decimal discountSum = type == null ? order.AppliedDiscounts.FirstOrDefault(a => a.Discount.DiscountType.Id == Discount?.Id) == null ? order.PaymentDiscounts.FirstOrDefault(x => x.Discount.DiscountType.Id == Discount?.Id)?.DiscountSum ?? 0 : order.AppliedDiscounts.FirstOrDefault(a => a.Discount.DiscountType.Id == Discount?.Id).DiscountSum : type.Sum;
                    PluginContext.Log.InfoFormat("DiscountTypeSum: {0} Order result sum {1} Order full sum {2} items discount sum {3}", discountSum, order.ResultSum, order.FullSum, request.items.Sum(a => a.discount));
                    // The purchase is sent with no bonus write-off and no card payment amount.
                    request.card_payment_amount = 0;
                    if (order.Waiter != null)
                    {
                        request.waiters_names = new Collection<string>();
                        request.waiters_names.Add(order.Waiter?.Name);
                    }
                    var all_amount = 0M;
                    Collection<PurchaseRequestItem> items = new BindingList<PurchaseRequestItem>();
                    foreach (var item in cheque)
                    {
                        all_amount += item.amount;
                        var model = new PurchaseRequestItem()
                        {
                            amount = item.amount,
                            cost = 0,
                            type = item.isService ? "service" : "other",
                            quantity = item.quantity,
                            name = item.product,
                            discount = item.discount,
                            tags = item.tags?.ToList(),
                            groups = item.groups,
                            external_item_id = item.external_item_id
                        };
                        // A negative line discount, a surcharge, is folded into the amount: amount
                        // 100 with discount -20 is sent as amount 120 with discount 0.
                        if (model.discount < 0)
                        {
                            model.amount -= model.discount;
                            model.discount = 0;
                        }
                        items.Add(model);

                    }
                    request.items = items;
                    // The promocode comes from the client lookup reply, not from data.promocode.
                    request.promocode = data?.response?.promocode;
                    PluginContext.Log.Info("Payment for order: " + order.Number + ", sum: " + order.ResultSum);
                    PluginContext.Log.Info("PAYMENT#;" + order.Number + ";" + order.ResultSum);

                    // If the reply is not a PurchaseResponse, the notification below throws and
                    // the catch resets processed to false for a retry.
                    var purchase = API.send(request, true) as PurchaseResponse;
                    data.purchase = purchase;
                    data.processed = true;
                    PluginContext.Operations.AddNotificationMessage(String.Format("Списано: {0}, Начислено {2}. Баланс: {1}", purchase.total_write_off_bonus, purchase.balance, purchase.total_write_on_bonus), "DrabeTor", TimeSpan.FromSeconds(Properties.Settings.Default.NotifyTime));
                    var xml = Helper.GetDoc(purchase.print_on_check);
                    return new CashCheque() { AfterCheque = xml };

                }
                catch (Exception e)
                {
                    // Each failure counts one try; once tries passes 10, the record is marked
                    // processed so the offline timer stops retrying it.
                    data.processed = false;
                    data.tries++;
                    if (data.tries > 10)
                    {
                        data.processed = true;
                    }

                    PluginContext.Log.ErrorFormat("Can't process bonus for order {0}: '{1}'", id, e.ToString());
                    return null;
                }
                finally
                {
                    PluginContext.Log.InfoFormat("Finally CashChequePrinting");
                    // The record, including a changed retry count, is saved on every path.
                    RalvoRio.Storage.Save(id, true);
                }
            }
        }
        /// <summary>
        /// Runs when the cashier opens the payment screen and when order_changed fires. Without a
        /// record, it first tries BillChequePrint's lookup, then the order button if that is
        /// configured, and finally stores an empty record with the point of sale's legal name. With
        /// a record, the sum of any existing Main payment becomes data.write. It then passes the
        /// client's receipt preferences to the context, clears the plug-in discount, requests a
        /// fresh estimate, and sets the Main payment and the discount to the stored amounts.
        /// </summary>
        public void NavigateToPaymentScreen(ValueTuple<IOrder, IPointOfSale, IOperationService, IViewManager, Resto.Front.Api.OperationContexts.INavigatingToPaymentScreenOperationContext> ctx)
        {
            try
            {
                PluginContext.Log.Info("NavigateToPaymentScreen " + ctx.Item1.Id);
                var data = Storage.GetData(ctx.Item1.Id);
                if (data == null)
                {
                    PluginContext.Log.Info("Data is null");
                    BillChequePrint(ctx.Item1.Id);
                    data = Storage.GetData(ctx.Item1.Id);
                    if (data == null)
                    {
                        if (Properties.Settings.Default.show_add_client_on_navigate_to_cash)
                        {
                            // The button is skipped for precheck orders when that is configured.
                            if (!Properties.Settings.Default.HideButtonOnPrecheque || ctx.Item1.Status != OrderStatus.Bill)
                            {
                                ButtonClick((ctx.Item1, ctx.Item3, ctx.Item4));
                                data = Storage.GetData(ctx.Item1.Id);
                            }

                        }
                        if (data == null)
                        {
                            Storage.AddData(new StorageItem()
                            {
                                orderId = ctx.Item1.Id,
                                legal_name = GetLegalName(ctx.Item2)
                            }, true);
                            data = Storage.GetData(ctx.Item1.Id);
                        }
                    }
                    else
                    {
                        // A record made by BillChequePrint takes the point of sale's legal name
                        // when one maps, and otherwise keeps its own.
                        data.legal_name = (GetLegalName(ctx.Item2)) ?? data.legal_name;
                    }
                }
                else
                {
                    if (ctx.Item1.Payments.Any(x => x.Type.Id == Main.Id))
                    {
                        data.write = ctx.Item1.Payments.FirstOrDefault(x => x.Type.Id == Main.Id).Sum;
                    }
                }

                if (ctx.Item5 != null && data.response != null)
                {
                    try
                    {
                        // The email is passed only when the client agreed to electronic receipts,
                        // and the phone only when no email is stored; the first argument is the
                        // negated agreement. Example: agreed, with an email, gives the email and
                        // an empty phone; not agreed, with no email, gives an empty email and the
                        // phone.
                        ctx.Item5.ChequeAdditionalInfo = new ChequeAdditionalInfo(!data.response.is_agreed_receive_electronic_receipt, null, data.response.is_agreed_receive_electronic_receipt ? data.response.email : "", String.IsNullOrEmpty(data.response.email) ? data.response.phone : "");
                    }
                    catch (ConstraintViolationException e)
                    {
                        PluginContext.Log.Error(e.Message);
                    }
                    catch (Exception e)
                    {
                        PluginContext.Log.Error(e.Message);
                    }
                }


                // The order passed to PrepareWriteOffRequest is read after the clear, so when the
                // clear succeeds it no longer carries the plug-in's previous discount.
                ClearDiscount(ctx.Item3, ctx.Item1);
                PluginContext.Log.Info("PrepareWriteOff");
                var write = Helper.PrepareWriteOffRequest(PluginContext.Operations.GetOrderById(ctx.Item1.Id), data.response, data.write_off, data.legal_name, data.promocode);
                write.promocode = data.promocode;
                var write_off = API.send(write, true) as WriteOffRequestResponse;
                if (write_off != null && write_off.success)
                {
                    PluginContext.Log.Info("Current sum is " + data.write);
                    PluginContext.Log.Info("write_off_available " + write_off.write_off_available);
                    data.discount = write_off.total_discount_drabetor;
                    // A requested write-off is reset to the new maximum unless Checkin fixed it,
                    // and zero stays zero. Example: write 100 with 80 available becomes 80, but
                    // stays 100 when fixed_write_off_value is set.
                    if (data.write > 0 && !data.fixed_write_off_value)
                    {
                        data.write = write_off.write_off_available;
                    }
                    
                    data.revision = ctx.Item1.Revision;
                    data.write_off = write_off;
                }
                // The reply is stored even when it failed or is null.
                data.write_off = write_off;
                PluginContext.Log.Info(JsonConvert.SerializeObject(data));
                // The Main payment gets data.write, which may be 0, and the discount is applied
                // again after the clear.
                Helper.SetType(Main, ctx.Item1.Id, data.write, 0, data.write, ctx.Item3);
                Helper.SetType(Discount, ctx.Item1.Id, data.discount, data.discount, data.discount, ctx.Item3);
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
            }
            finally
            {
                Storage.Save(ctx.Item1.Id, true);
            }
        }

      
        /// <summary>
        /// Builds the text printed under a precheck. When the order has no client yet, it reads an
        /// identifier from the order's external data or, if configured, from the comment on the
        /// last product line that is not deleted, and looks the client up. With a client, it
        /// requests an estimate and returns the service's precheck text when there is one. Every
        /// other path, errors included, returns the configured PrechequeText, and storage is saved
        /// for the order either way.
        /// </summary>
        public Resto.Front.Api.Data.Cheques.BillCheque BillChequePrint(Guid orderId)
        {
            try
            {
                PluginContext.Log.Info("BillChequePrint " + orderId);
                var data = Storage.GetData(orderId);
                var order = PluginContext.Operations.GetOrderById(orderId);
                
                // Last product line still present, in the order's item order; deleted lines are
                // skipped.
                var lastItem = order.Items.Where(a => a is IOrderProductItem).Select(a => a as IOrderProductItem).Where(a=>!a.Deleted).LastOrDefault();
                if (data == null || data.response == null)
                {
                    string externalData = null;

                    externalData = GetExternalData(order.Id, "arbus.iikowaiter.checkinscannedvalue");

                    // The comment is used only when external data gave nothing and the comment
                    // itself is not deleted.
                    if(Properties.Settings.Default.process_order_comments && externalData == null)
                    {
                        if(lastItem?.Comment != null && !lastItem.Comment.Deleted)
                        {
                            PluginContext.Log.InfoFormat("arbus.iikowaiter.checkinscannedvalue for order {0} is empty", order.Id);
                            PluginContext.Log.InfoFormat("Comment is {0} for item {2} with state {1}", lastItem.Comment.Comment, lastItem.Status, lastItem.Product.Name);
                            externalData = lastItem.Comment.Comment;
                        }
                    }

                    if (externalData != null)
                    {
                        BuyerInfoResponse info = null;
                        PluginContext.Log.InfoFormat("arbus.iikowaiter.checkinscannedvalue for order {0} is {1}", order.Id, externalData);
                        try
                        {
                            // externalData is passed by ref and may be replaced by the lookup
                            // before it is stored as the identifier.
                            info = Helper.GetCardExec(null, order.Id, null, order.Waiter?.Name ?? order.Cashier?.Name, ref externalData);
                        }
                        catch (Exception e)
                        {
                            PluginContext.Log.Error(e.Message);
                        }
                        if (info != null)
                        {
                            if (data == null)
                            {
                                Storage.AddData(new StorageItem()
                                {
                                    response = info,
                                    orderId = orderId,
                                    identifier = externalData
                                }, true);
                                data = Storage.GetData(orderId);
                            }
                            else
                            {
                                data.response = info;
                                data.identifier = externalData;
                            }
                          
                            ToggleUserPoints(data);
                        }

                    }
                }
                if (data?.response != null)
                {
                    var write = Helper.PrepareWriteOffRequest(order, data.response, data.write_off);
                    var write_off = API.send(write, true) as WriteOffRequestResponse;
                    if (write_off != null && write_off.success)
                    {

                        data.write_off = write_off;
                        // A zero discount from the service keeps the earlier discount on the
                        // record.
                        if (write_off.total_discount_drabetor > 0)
                            data.discount = write_off.total_discount_drabetor;
                        if (!String.IsNullOrEmpty(write_off.print_on_precheck))
                        {
                            PluginContext.Log.Info("Printing: " + write_off.print_on_precheck);
                            var xml = Helper.GetDoc(write_off.print_on_precheck);

                            return new Resto.Front.Api.Data.Cheques.BillCheque() { AfterFooter = xml };
                        }
                    }                     

                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Info(ex.ToString());
            }
            finally
            {
                Storage.Save(orderId, true);
            }
            var xml1 = Helper.GetDoc(Properties.Settings.Default.PrechequeText);
            return new Resto.Front.Api.Data.Cheques.BillCheque() { AfterFooter = xml1 };
        }

        /// <summary>
        /// Reads a value stored on the order under key; callers treat null as no value.
        /// </summary>
        public static string GetExternalData(Guid orderId, string key)
        {
            return PluginContext.Operations.TryGetOrderExternalDataByKey(PluginContext.Operations.GetOrderById(orderId), key);
        }

        /// <summary>
        /// When an order is split across cash registers, its record is removed, and each new order
        /// gets a copy of the client, amounts, estimate and purchase, with a legal name looked up
        /// for that order. Fields not listed, such as processed, canceled, identifier and
        /// promocode, start at their defaults on the copies.
        /// </summary>
        public void OrderSplit(ValueTuple<IOrder, Guid[], IUser> ctx)
        {
            try
            {
                PluginContext.Log.Info("OnOrderSplit " + ctx.Item1.Id + ", for orders: " + JsonConvert.SerializeObject(ctx.Item2));
                var old = RalvoRio.Storage.GetData(ctx.Item1.Id);
                if (old != null)
                {
                    RalvoRio.Storage.RemoveData(ctx.Item1.Id);

                        foreach (Guid item in ctx.Item2)
                        {
                        var legal_name = RalvoRio.GetLegalName(item);
                        RalvoRio.Storage.AddData(new StorageItem()
                            {
                                orderId = item,
                                response = old.response,
                                discount = old.discount,
                                purchase = old.purchase,
                                write = old.write,
                                write_off = old.write_off,
                                legal_name = legal_name
                            }, true);
                            RalvoRio.Storage.Save(item, true);
                        }
                }
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
            }
        }
        public static List<Guid> cancelled = new List<Guid>();

        private void df((IOrder, IOperationService, IViewManager) ctx)
        {
            try
            {
                PluginContext.Log.Info("Try edit current order");
                NavigateToPaymentScreen((ctx.Item1, null, ctx.Item2, ctx.Item3, null));
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
            }
        }

        /// <summary>
        /// Errors and completion on the observed streams are ignored.
        /// </summary>
        public void OnError(Exception error)
        {

        }

        public void OnCompleted()
        {

        }

        /// <summary>
        /// Hides the client overlay when there is no record, response or client name. Otherwise it
        /// ties the overlay to the record's order and shows the name, balance, discount and
        /// available write-off, with balance and write-off defaulting to 0, when
        /// ScreenHelper.CheckOrderId accepts that order.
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
                var guid = data.orderId;

                if (data.response != null && data.response.name != null)
                {
                    ScreenHelper.SetOrderId(data?.orderId);
                }
                if (ScreenHelper.CheckOrderId(data?.orderId))
                {
                    ScreenHelper.Show(data.response?.name, (data.response?.balance ?? 0).ToString(), data.discount.ToString(), (data.write_off?.write_off_available ?? 0).ToString());
                }

            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
            }
        }


        /// <summary>
        /// Makes sure a WPF Application exists for the Dispatcher.Invoke calls. If the host has
        /// none, it starts one on a new thread with explicit shutdown, so closing a window does not
        /// end it. It then waits for the Startup event, which fires once Run is processing, and the
        /// handler removes itself after signalling.
        /// </summary>
        private static void InitializeUiDispatcher()
        {
            if (Application.Current != null)
            {
                return;
            }

            using (var uiThreadStartedSignal = new ManualResetEvent(false))
            {
                var thread = new Thread(() =>
                {
                    var app = new Application
                    {
                        ShutdownMode = ShutdownMode.OnExplicitShutdown
                    };

                    StartupEventHandler startupHandler = null;
                    startupHandler = (s, e) =>
                    {
                        uiThreadStartedSignal.Set();
                        app.Startup -= startupHandler;
                    };
                    app.Startup += startupHandler;

                    app.Run();
                });

                // WPF needs an STA thread for its Application and windows.
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
                uiThreadStartedSignal.WaitOne();
                // Recorded so that ShutdownUiDispatcher stops only a dispatcher this class
                // started.
                ownsUiDispatcher = true;
            }
        }

        // Set when the plug-in started the dispatcher itself; the host's own one is left running.
        private static bool ownsUiDispatcher;

        /// <summary>
        /// Stops the plug-in's own dispatcher and waits for its thread to end; it does nothing when
        /// the host's Application was reused.
        /// </summary>
        private static void ShutdownUiDispatcher()
        {
            if (!ownsUiDispatcher)
                return;
            Application.Current.Dispatcher.InvokeShutdown();
            Application.Current.Dispatcher.Thread.Join();
        }


        /// <summary>
        /// Last screen reported by the host; order_changed reads it so that it acts only on order
        /// screens.
        /// </summary>
        public static IScreen screen { get; set; }

        /// <summary>
        /// Keeps the overlay in step with the screen: an order screen binds the overlay to that
        /// order and shows or hides the client data, and any other screen unbinds and hides it.
        /// </summary>
        public void OnNext(IScreen value)
        {
            screen = value;
            if (value is IScreenWithOrder)
            {
                var id = (value as IScreenWithOrder).Order.Id;
                var data = Storage.GetData(id);
                ScreenHelper.SetOrderId(id);
                if (data == null || data.response == null)
                {
                    ScreenHelper.Hide();
                    return;
                }
                ScreenHelper.Show(data.response?.name, (data.response?.balance ?? 0).ToString(), data.discount.ToString(), (data.write_off?.write_off_available ?? 0).ToString());
            }
            else
            {
                ScreenHelper.SetOrderId(null);
                ScreenHelper.Hide();
            }

        }


        /// <summary>
        /// Sends the purchase whenever a delivery order change arrives with Closed status;
        /// SendCheque skips a repeat notification for the same order once its record is processed.
        /// </summary>
        public void OnNext(EntityChangedEventArgs<IDeliveryOrder> ev)
        {
            if (ev.Entity.Status == OrderStatus.Closed)
            {
                PluginContext.Log.Info($"###DeliveryOrderClosed###orderId={ev.Entity.Id}###orderNumber={ev.Entity.Number}###payment={Newtonsoft.Json.JsonConvert.SerializeObject(ev.Entity.Payments.Select(x => x.Type.Name).ToList())}");
                SendCheque(ev.Entity);
            }
        }


        /// <summary>
        /// Pending-change time read by order_changed; MaxValue means nothing is pending.
        /// </summary>
        private DateTime order_changed_time = DateTime.MaxValue;
    }

}
