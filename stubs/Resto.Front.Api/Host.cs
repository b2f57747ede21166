// Stand-in for the POS host: a plain in-memory host behind PluginContext, with only what the
// plug-in calls. It keeps orders, payment and discount types, clients, terminals, notifications,
// buttons, external operations, printers, a view manager answering from a queue, a log and a
// data directory. It holds no licence: RegisterPaymentSystem always refuses.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.DataTransferObjects;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Print;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.Stub
{
    public class Entity { public Guid Id { get; set; } = Guid.NewGuid(); public string Name { get; set; } }
    public class User : Entity, IUser { }
    public class Terminal : Entity, ITerminal { }
    public class PointOfSale : Entity, IPointOfSale { }
    public class Restaurant : IRestaurant { public string CrmId { get; set; } = "1000"; }
    public class Table : ITable { public int Number { get; set; } }
    public class Reserve : Entity, IReserve { public int GuestsCount { get; set; } }
    public class Client : Entity, IClient { public string Phone { get; set; } }
    public class PaymentType : Entity, IPaymentType { public string Key { get; set; } }
    public class DiscountType : Entity, IDiscountType { }
    public class Credentials : ICredentials { }
    public class SplitInfo : IOrderSplitInfo { public IPointOfSale PointOfSale { get; set; } }
    public class Category : IProductCategory { public string Name { get; set; } }
    public class MenuSection : IMenuSection { public string Name { get; set; } }
    public class ProductSize : Entity, IProductSize { }
    public class ProductScale : IProductScale { public Guid Id { get; set; } = Guid.NewGuid(); public List<IProductSize> Sizes { get; } = new List<IProductSize>(); }

    public class PaymentItem : IPaymentItem
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public IPaymentType Type { get; set; }
        public decimal Sum { get; set; }
        public decimal? MinSum { get; set; }
        public decimal? MaxSum { get; set; }
        public bool IsPrepay { get; set; }
        public PaymentStatus Status { get; set; }
    }

    public class Discount : IDiscount { public IDiscountType DiscountType { get; set; } public IPaymentItem DiscountPaymentItem { get; set; } }
    public class DiscountItem : IDiscountItem { public IDiscount Discount { get; set; } public decimal DiscountSum { get; set; } }
    public class ItemComment : IOrderItemComment { public string Comment { get; set; } public bool Deleted { get; set; } }

    public class Product : Entity, IProduct
    {
        public string Number { get; set; }
        public bool IsActive { get; set; } = true;
        public ProductType Type { get; set; } = ProductType.Dish;
        public IProductCategory Category { get; set; }
        public IProductTemplate Template { get; set; }
        public IProductScale Scale { get; set; }
        public decimal Price { get; set; }
        public List<IMenuSection> MenuSections { get; } = new List<IMenuSection> { new MenuSection { Name = "Menu" } };
        public List<ISimpleModifier> SimpleModifiers { get; } = new List<ISimpleModifier>();
        public List<IProductSize> DisabledSizes { get; } = new List<IProductSize>();
        public IReadOnlyList<IMenuSection> GetIncludedInMenuSections() => MenuSections;
        public IReadOnlyList<IGroupModifier> GetGroupModifiers(IPriceCategory priceCategory) => new List<IGroupModifier>();
        public IReadOnlyList<ISimpleModifier> GetSimpleModifiers(IPriceCategory priceCategory) => SimpleModifiers;
        public IReadOnlyList<IProductSize> GetDisabledSizes() => DisabledSizes;
    }

    public class ProductGroup : Entity, IProductGroup
    {
        public List<IProductGroup> Groups { get; } = new List<IProductGroup>();
        public List<IProduct> Products { get; } = new List<IProduct>();
        public IReadOnlyList<IProductGroup> GetChildGroups() => Groups;
        public IReadOnlyList<IProduct> GetChildProducts() => Products;
    }

    public class ModifierItem : IOrderModifierItem
    {
        private decimal? resultSum;
        public IProduct Product { get; set; }
        public decimal Price { get; set; }
        public decimal Amount { get; set; } = 1;
        public decimal ResultSum { get => resultSum ?? Price * Amount; set => resultSum = value; }
    }

    public class ProductItem : IOrderProductItem
    {
        private decimal? resultSum;
        public Guid Id { get; set; } = Guid.NewGuid();
        public bool Deleted { get; set; }
        public decimal Amount { get; set; } = 1;
        public IProduct Product { get; set; }
        public decimal Price { get; set; }
        public decimal ResultSum { get => resultSum ?? Price * Amount; set => resultSum = value; }
        public OrderItemStatus Status { get; set; }
        public IOrderItemComment Comment { get; set; }
        public List<IOrderModifierItem> Modifiers { get; } = new List<IOrderModifierItem>();
        public IReadOnlyList<IOrderModifierItem> AssignedModifiers => Modifiers;
    }

    public class Component : IOrderCompoundItemComponent
    {
        public IProduct Product { get; set; }
        public decimal Price { get; set; }
        public decimal Cost { get; set; }
        public List<IOrderModifierItem> ModifierList { get; } = new List<IOrderModifierItem>();
        public IReadOnlyList<IOrderModifierItem> Modifiers => ModifierList;
    }

    public class CompoundItem : IOrderCompoundItem
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public bool Deleted { get; set; }
        public decimal Amount { get; set; } = 1;
        public IOrderCompoundItemComponent PrimaryComponent { get; set; }
        public IOrderCompoundItemComponent SecondaryComponent { get; set; }
        public List<IOrderModifierItem> Common { get; } = new List<IOrderModifierItem>();
        public IReadOnlyList<IOrderModifierItem> CommonModifiers => Common;
    }

    public class Order : IDeliveryOrder
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public int Number { get; set; }
        public int Revision { get; set; }
        public OrderStatus Status { get; set; }
        public IUser Waiter { get; set; }
        public IUser Cashier { get; set; }
        public Guid? ReserveId { get; set; }
        public int? EstimatedGuestsCount { get; set; }
        public IPointOfSale PointOfSale { get; set; }
        public List<IOrderRootItem> ItemList { get; } = new List<IOrderRootItem>();
        public List<IOrderGuestItem> GuestList { get; } = new List<IOrderGuestItem>();
        public List<ITable> TableList { get; } = new List<ITable>();
        public List<IPaymentItem> PaymentList { get; } = new List<IPaymentItem>();
        public List<IDiscountItem> Discounts { get; } = new List<IDiscountItem>();
        public List<IClient> Clients { get; } = new List<IClient>();
        public Dictionary<string, string> ExternalData { get; } = new Dictionary<string, string>();

        public IReadOnlyList<IOrderRootItem> Items => ItemList;
        public IReadOnlyList<IOrderGuestItem> Guests => GuestList;
        public IReadOnlyList<ITable> Tables => TableList;
        public IReadOnlyList<IPaymentItem> Payments => PaymentList.ToList();
        public IReadOnlyList<IDiscountItem> AppliedDiscounts => Discounts.ToList();
        public IReadOnlyList<IDiscountItem> PaymentDiscounts { get; } = new List<IDiscountItem>();

        public decimal FullSum => Live<IOrderProductItem>().Sum(p => p.Price * p.Amount + p.AssignedModifiers.Sum(m => m.Price * m.Amount))
            + Live<IOrderCompoundItem>().Sum(c => Components(c).Sum(x => x.Price * c.Amount + x.Modifiers.Sum(m => m.Price * m.Amount)) + c.CommonModifiers.Sum(m => m.Price * m.Amount));
        public decimal ResultSum => Live<IOrderProductItem>().Sum(p => p.ResultSum + p.AssignedModifiers.Sum(m => m.ResultSum))
            + Live<IOrderCompoundItem>().Sum(c => Components(c).Sum(x => x.Cost + x.Modifiers.Sum(m => m.ResultSum)) + c.CommonModifiers.Sum(m => m.ResultSum))
            - Discounts.Sum(d => d.DiscountSum);
        public decimal ProcessedPaymentsSum => PaymentList.Where(p => p.Status == PaymentStatus.Processed).Sum(p => p.Sum);

        private IEnumerable<T> Live<T>() => ItemList.Where(i => !i.Deleted).OfType<T>();
        private static IEnumerable<IOrderCompoundItemComponent> Components(IOrderCompoundItem c) => new[] { c.PrimaryComponent, c.SecondaryComponent }.Where(x => x != null);
    }

    /// <summary>The order edit screen, or the payment screen of an order.</summary>
    public class OrderScreen : IOrderEditScreen { public IOrder Order { get; set; } }

    public class PaymentScreen : IScreenWithOrder, IPaymentScreenUpdatedContext, INavigatingToPaymentScreenOperationContext
    {
        public IOrder Order { get; set; }
        public IReadOnlyList<IPaymentItem> Payments => Order.Payments;
        public ChequeAdditionalInfo ChequeAdditionalInfo { get; set; }
    }

    public class EditSession : IEditSession
    {
        public List<(IPaymentItem item, IOrder order)> Deletes { get; } = new List<(IPaymentItem, IOrder)>();
        public bool HasChanges => Deletes.Count > 0;
        public void DeletePaymentItem(IPaymentItem item, IOrder order) => Deletes.Add((item, order));
    }

    public class ReceiptPrinter : IReceiptPrinter
    {
        public List<XElement> Printed { get; } = new List<XElement>();
        public void Print(ReceiptSlip slip) => Printed.Add(slip.Doc);
    }

    public class ReportPrinter : IPrinterRef
    {
        public Guid Id { get; } = Guid.NewGuid();
        public bool CheckIsConfigured => true;
        public List<XElement> Printed { get; } = new List<XElement>();
    }

    /// <summary>Answers every dialog from a queue that a test fills; an empty queue means cancel.</summary>
    public class ViewManager : IViewManager
    {
        public Queue<object> Answers { get; } = new Queue<object>();
        public List<string> Popups { get; } = new List<string>();

        private T Next<T>() where T : class => Answers.Count == 0 ? throw new PaymentActionCancelledException() : Answers.Dequeue() as T;
        public void ShowOkPopup(string title, string message) => Popups.Add(title + ": " + message);
        public string ShowKeyboard(string title, string initialText, bool isMultiline) => Next<string>();
        public IInputDialogResult ShowInputDialog(string title, InputDialogTypes types) => Next<IInputDialogResult>();
        public IInputDialogResult ShowExtendedInputDialog(string title, string hint, ExtendedInputDialogSettings settings) => Next<IInputDialogResult>();
        public IInputDialogResult ShowExtendedKeyboardDialog(string title, string initialText, bool enableBarcode) => Next<IInputDialogResult>();
    }

    public class Event<T> : IObservable<T>
    {
        private readonly List<IObserver<T>> observers = new List<IObserver<T>>();

        public IDisposable Subscribe(IObserver<T> observer)
        {
            lock (observers) observers.Add(observer);
            return new Disposer(() => { lock (observers) observers.Remove(observer); });
        }

        public void Raise(T value)
        {
            IObserver<T>[] copy;
            lock (observers) copy = observers.ToArray();
            foreach (var o in copy) o.OnNext(value);
        }
    }

    public class Notifications : INotificationService
    {
        public Notification<Guid, ChequeExtensions> BillChequePrinting { get; } = new Notification<Guid, ChequeExtensions>();
        public Notification<Guid, ShortenedChequeExtensions> CashChequePrinting { get; } = new Notification<Guid, ShortenedChequeExtensions>();
        public Event<(IOrder order, IReadOnlyCollection<IPaymentItem> payments, IOperationService os, IViewManager vm)> BeforeDoCheque { get; } = new Event<(IOrder, IReadOnlyCollection<IPaymentItem>, IOperationService, IViewManager)>();
        public Event<(IOrder order, IUser user, IOperationService os, IViewManager vm)> BeforeOrderBill { get; } = new Event<(IOrder, IUser, IOperationService, IViewManager)>();
        public Event<(IOrder order, IPointOfSale pointOfSale, IOperationService os, IViewManager vm, INavigatingToPaymentScreenOperationContext context)> NavigatingToPaymentScreen { get; } = new Event<(IOrder, IPointOfSale, IOperationService, IViewManager, INavigatingToPaymentScreenOperationContext)>();
        public Event<(IOrder order, Guid[] orders, IUser user)> OrderSplittedByCashRegisters { get; } = new Event<(IOrder, Guid[], IUser)>();
        public Event<EntityChangedEventArgs<IOrder>> OrderChanged { get; } = new Event<EntityChangedEventArgs<IOrder>>();
        public Event<EntityChangedEventArgs<IDeliveryOrder>> DeliveryOrderChanged { get; } = new Event<EntityChangedEventArgs<IDeliveryOrder>>();
        public Event<IScreen> ScreenChanged { get; } = new Event<IScreen>();
        public Event<(IOrder order, Guid reason, IUser user)> OrderStorned { get; } = new Event<(IOrder, Guid, IUser)>();
        public Event<(IReceiptPrinter printer, IViewManager vm)> CafeSessionClosing { get; } = new Event<(IReceiptPrinter, IViewManager)>();
        public Event<(IPaymentScreenUpdatedContext screen, IViewManager vm)> PaymentScreenUpdated { get; } = new Event<(IPaymentScreenUpdatedContext, IViewManager)>();

        IObservable<(IOrder order, IReadOnlyCollection<IPaymentItem> payments, IOperationService os, IViewManager vm)> INotificationService.BeforeDoCheque => BeforeDoCheque;
        IObservable<(IOrder order, IUser user, IOperationService os, IViewManager vm)> INotificationService.BeforeOrderBill => BeforeOrderBill;
        IObservable<(IOrder order, IPointOfSale pointOfSale, IOperationService os, IViewManager vm, INavigatingToPaymentScreenOperationContext context)> INotificationService.NavigatingToPaymentScreen => NavigatingToPaymentScreen;
        IObservable<(IOrder order, Guid[] orders, IUser user)> INotificationService.OrderSplittedByCashRegisters => OrderSplittedByCashRegisters;
        IObservable<EntityChangedEventArgs<IOrder>> INotificationService.OrderChanged => OrderChanged;
        IObservable<EntityChangedEventArgs<IDeliveryOrder>> INotificationService.DeliveryOrderChanged => DeliveryOrderChanged;
        IObservable<IScreen> INotificationService.ScreenChanged => ScreenChanged;
        IObservable<(IOrder order, Guid reason, IUser user)> INotificationService.OrderStorned => OrderStorned;
        IObservable<(IReceiptPrinter printer, IViewManager vm)> INotificationService.CafeSessionClosing => CafeSessionClosing;
        IObservable<(IPaymentScreenUpdatedContext screen, IViewManager vm)> INotificationService.PaymentScreenUpdated => PaymentScreenUpdated;
    }

    public class Host : IOperationService, ILog, IIntegrationService
    {
        private readonly Dictionary<(Guid terminal, string service, string operation), Delegate> operations = new Dictionary<(Guid, string, string), Delegate>();

        public Host(string dataDirectory)
        {
            DataDirectory = dataDirectory;
            Directory.CreateDirectory(dataDirectory);
            Terminals.Add(HostTerminal);
        }

        /// <summary>Fills PluginContext with this host, as the POS does before it creates a plug-in.</summary>
        public Host Install()
        {
            PluginContext.Operations = this;
            PluginContext.Notifications = Notifications;
            PluginContext.Log = this;
            PluginContext.Integration = this;
            return this;
        }

        public string DataDirectory { get; }
        public string Version { get; set; } = "9.6.0.0";
        public Notifications Notifications { get; } = new Notifications();
        public ViewManager ViewManager { get; } = new ViewManager();
        public ReportPrinter ReportPrinter { get; } = new ReportPrinter();
        public Terminal HostTerminal { get; } = new Terminal { Name = "Host terminal" };
        public List<Terminal> Terminals { get; } = new List<Terminal>();
        public Restaurant Restaurant { get; } = new Restaurant();
        public List<PaymentType> PaymentTypes { get; } = new List<PaymentType>();
        public List<DiscountType> DiscountTypes { get; } = new List<DiscountType>();
        public Dictionary<Guid, Order> Orders { get; } = new Dictionary<Guid, Order>();
        public Dictionary<Guid, Reserve> Reserves { get; } = new Dictionary<Guid, Reserve>();
        public List<Client> Clients { get; } = new List<Client>();
        public List<ProductGroup> Groups { get; } = new List<ProductGroup>();
        public List<IProduct> Products { get; } = new List<IProduct>();
        public Dictionary<ProductAndSize, decimal> StopList { get; } = new Dictionary<ProductAndSize, decimal>();
        public List<(string caption, Delegate callback)> Buttons { get; } = new List<(string, Delegate)>();
        public List<string> Messages { get; } = new List<string>();
        public List<string> LogLines { get; } = new List<string>();
        public Order CurrentOrder { get; set; }
        public PaymentScreen CurrentPaymentScreen { get; set; }

        public Order AddOrder(Order order) { Orders[order.Id] = order; return order; }

        // ILog, IIntegrationService
        private void Write(string level, string message) { lock (LogLines) LogLines.Add(level + " " + message); }
        public void Info(string message) => Write("INFO", message);
        public void Warn(string message) => Write("WARN", message);
        public void Error(string message) => Write("ERROR", message);
        public void Error(string message, Exception ex) => Write("ERROR", message + " " + ex);
        public string GetApplicationVersion() => Version;
        public string GetDataStorageDirectoryPath() => DataDirectory;

        /// <summary>
        /// Any PIN, wrong or empty included, gives new credentials here and no user is looked up,
        /// while the real host checks the PIN against its users.
        /// </summary>
        public ICredentials AuthenticateByPin(string pin) => new Credentials();

        public IDisposable RegisterPaymentSystem(IPaymentProcessor processor, bool canProcessPaymentsFromOtherTerminals)
        {
            var module = processor.GetType().Assembly.GetTypes()
                .Select(t => t.GetCustomAttributes(typeof(PluginLicenseModuleIdAttribute), false).FirstOrDefault() as PluginLicenseModuleIdAttribute)
                .FirstOrDefault(a => a != null);
            throw new LicenseRestrictionException($"No licence for module {module?.ModuleId}");
        }

        public IEnumerable<IPaymentType> GetActivePaymentTypes(string paymentSystemKey) => PaymentTypes.Where(t => t.Key == paymentSystemKey);
        public IReadOnlyList<IDiscountType> GetDiscountTypes() => DiscountTypes;

        private IDisposable AddButton(string caption, Delegate callback)
        {
            var button = (caption, callback);
            Buttons.Add(button);
            return new Disposer(() => Buttons.Remove(button));
        }

        public IDisposable AddButtonToOrderEditScreen(string caption, Action<(IOrder order, IOperationService os, IViewManager vm)> callback) => AddButton(caption, callback);
        public IDisposable AddButtonToDeliveryOrderEditScreen(string caption, bool showOnDeliveryList, bool showOnDeliveryEdit, Action<(IDeliveryOrder order, IOperationService os, IViewManager vm, (Guid paymentUid, string name, bool support_preauth, string payment_data) payment)> callback, string iconGeometry) => AddButton(caption, callback);
        public IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager vm, IReceiptPrinter printer)> callback) => AddButton(caption, callback);

        public IDisposable RegisterExternalOperation<TInput, TOutput>(string serviceName, string operationName, Func<(TInput data, string callerService, int callerModuleId, Guid callerTerminalId), TOutput> handler)
            => RegisterOn(HostTerminal, serviceName, operationName, handler);

        /// <summary>Registers an operation on any terminal of this host, e.g. on another terminal.</summary>
        public IDisposable RegisterOn<TInput, TOutput>(ITerminal terminal, string serviceName, string operationName, Func<(TInput data, string callerService, int callerModuleId, Guid callerTerminalId), TOutput> handler)
        {
            var key = (terminal.Id, serviceName, operationName);
            lock (operations) operations[key] = handler;
            return new Disposer(() => { lock (operations) operations.Remove(key); });
        }

        /// <summary>
        /// Runs the handler at once on the calling thread and ignores credentials and timeout, so a
        /// slow handler is never cut off here. The caller is always reported as HostTerminal,
        /// whatever terminal is named, unlike the real host, which passes the call on to that
        /// terminal.
        /// </summary>
        public TOutput CallExternalOperation<TInput, TOutput>(int moduleId, string serviceName, string operationName, TInput data, ITerminal terminal, ICredentials credentials, TimeSpan? timeout)
        {
            Delegate handler;
            lock (operations)
            {
                if (!operations.TryGetValue((terminal.Id, serviceName, operationName), out handler))
                    throw new InvalidOperationException($"{serviceName}.{operationName} is not registered on {terminal.Name}");
            }
            return ((Func<(TInput, string, int, Guid), TOutput>)handler)((data, serviceName, moduleId, HostTerminal.Id));
        }

        public IReadOnlyList<ITerminal> GetTerminals() => Terminals;
        public ITerminal GetHostTerminal() => HostTerminal;
        public IRestaurant GetHostRestaurant() => Restaurant;
        public IOrder GetOrderById(Guid orderId) => Orders.TryGetValue(orderId, out var order) ? order : throw new InvalidOperationException("No order " + orderId);
        public IReserve GetReserveById(Guid reserveId) => Reserves.TryGetValue(reserveId, out var reserve) ? reserve : null;
        public string TryGetOrderExternalDataByKey(IOrder order, string key) => ((Order)order).ExternalData.TryGetValue(key, out var value) ? value : null;

        public void TryEditCurrentOrder(Action<(IOrder order, IOperationService os, IViewManager vm)> edit)
        {
            if (CurrentOrder != null) edit((CurrentOrder, this, ViewManager));
        }

        public void TryEditCurrentPaymentScreen(Func<(IOrder order, IPaymentScreenUpdatedContext screen, IOperationService os), object> edit)
        {
            if (CurrentPaymentScreen != null) edit((CurrentPaymentScreen.Order, CurrentPaymentScreen, this));
        }

        public IOrderSplitInfo NeedToSplitOrderBeforePayment(IOrder order) => new SplitInfo { PointOfSale = ((Order)order).PointOfSale };

        private static Order Editable(IOrder order)
        {
            var o = (Order)order;
            if (o.Status != OrderStatus.New) throw new ConstraintViolationException($"Order {o.Number} is {o.Status}");
            o.Revision++;
            return o;
        }

        public IPaymentItem AddPaymentItem(decimal sum, decimal? minSum, decimal? maxSum, IPaymentType type, IOrder order, ICredentials credentials)
        {
            var item = new PaymentItem { Type = type, Sum = sum, MinSum = minSum, MaxSum = maxSum };
            Editable(order).PaymentList.Add(item);
            return item;
        }

        public void DeletePaymentItem(IPaymentItem item, IOrder order, ICredentials credentials) => Editable(order).PaymentList.RemoveAll(p => p.Id == item.Id);
        public void UnprocessPayment(IOrder order, IPaymentItem item, ICredentials credentials) => ((PaymentItem)item).Status = PaymentStatus.New;

        public void AddFlexibleSumDiscount(decimal sum, IDiscountType type, IOrder order, ICredentials credentials)
            => Editable(order).Discounts.Add(new DiscountItem { Discount = new Discount { DiscountType = type }, DiscountSum = sum });

        public void DeleteDiscount(IDiscount discount, IOrder order, ICredentials credentials) => Editable(order).Discounts.RemoveAll(d => d.Discount == discount);
        public void ChangeReserveGuestsCount(int count, IReserve reserve, ICredentials credentials) => ((Reserve)reserve).GuestsCount = count;
        public void ChangeEstimatedOrderGuestsCount(int count, IOrder order, ICredentials credentials) => Editable(order).EstimatedGuestsCount = count;
        public IEditSession CreateEditSession() => new EditSession();

        public void SubmitChanges(IEditSession session, ICredentials credentials)
        {
            foreach (var (item, order) in ((EditSession)session).Deletes) DeletePaymentItem(item, order, credentials);
        }

        public IClient TryGetClientByPhone(string phone, ICredentials credentials) => Clients.FirstOrDefault(c => c.Phone == phone);
        public IClient GetClientById(Guid id) => Clients.FirstOrDefault(c => c.Id == id);

        public IClient CreateClient(Guid id, string name, List<PhoneDto> phones, string cardNumber, DateTime dateCreated, ICredentials credentials)
        {
            var client = new Client { Id = id, Name = name, Phone = phones.FirstOrDefault(p => p.IsMain)?.PhoneValue };
            Clients.Add(client);
            return client;
        }

        public void AddClientToOrder(IOrder order, IClient client, ICredentials credentials) => ((Order)order).Clients.Add(client);
        public void RemoveOrderClient(IOrder order, IClient client, ICredentials credentials) => ((Order)order).Clients.Remove(client);

        public void AddNotificationMessage(string message, string source, TimeSpan? timeout) => Messages.Add("notification: " + message);
        public void AddWarningMessage(string message, string source, TimeSpan? timeout) => Messages.Add("warning: " + message);
        public void AddErrorMessage(string message, string source, TimeSpan? timeout) => Messages.Add("error: " + message);

        public HierarchicalMenu GetHierarchicalMenu() => new HierarchicalMenu(Groups, Products);
        public IReadOnlyDictionary<ProductAndSize, decimal> GetStopListProductsRemainingAmounts() => StopList;
        public IReadOnlyList<IProductSize> GetProductScaleSizes(IProductScale scale) => ((ProductScale)scale).Sizes;
        public IReadOnlyList<IProductSize> GetDisabledSizesByProduct(IProduct product) => product.GetDisabledSizes();
        /// <summary>
        /// Ignores size, price category and time and gives the single Price of a stub Product, or
        /// null for any other IProduct, while the real host prices by those arguments.
        /// </summary>
        public decimal? GetPrice(IProduct product, IProductSize size, IPriceCategory priceCategory, DateTime time) => (product as Product)?.Price;

        private IEnumerable<ProductGroup> AllGroups() => Groups.Concat(Groups.SelectMany(Descendants));
        private static IEnumerable<ProductGroup> Descendants(ProductGroup g) => g.Groups.Cast<ProductGroup>().SelectMany(c => new[] { c }.Concat(Descendants(c)));
        public IProductGroup TryGetParentByProduct(IProduct product) => AllGroups().FirstOrDefault(g => g.Products.Contains(product));
        public IProductGroup TryGetParentByProductGroup(IProductGroup group) => AllGroups().FirstOrDefault(g => g.Groups.Contains(group));

        public IPrinterRef GetReportPrinter() => ReportPrinter;
        /// <summary>
        /// throwOnError is ignored and nothing can fail here: the document is only stored in
        /// ReportPrinter.Printed, and a printer that is not a ReportPrinter fails the cast. The
        /// real host sends the document to the printer.
        /// </summary>
        public void Print(IPrinterRef printer, XElement document, bool throwOnError) => ((ReportPrinter)printer).Printed.Add(document);
    }
}
