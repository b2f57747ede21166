// Stand-in for the POS host's plugin API (Resto.Front.Api): only the types and members that the
// plug-in calls, written from those calls. The real host is not rebuilt; Host.cs is a plain
// in-memory host behind these interfaces.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.DataTransferObjects;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Print;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
    public interface IFrontPlugin : IDisposable { }

    /// <summary>What the host hands to its plug-ins; the host (or a test acting as it) fills it in.</summary>
    public static class PluginContext
    {
        public static IOperationService Operations { get; set; }
        public static INotificationService Notifications { get; set; }
        public static ILog Log { get; set; }
        public static IIntegrationService Integration { get; set; }
        public static string ShutdownReason { get; private set; }

        /// <summary>
        /// This stub only records the reason and logs a warning, and the plug-in keeps running,
        /// while the real host shuts the plug-in down.
        /// </summary>
        public static void Shutdown(string reason)
        {
            ShutdownReason = reason;
            Log?.Warn("Plug-in shut down: " + reason);
        }
    }

    public interface ILog
    {
        void Info(string message);
        void Warn(string message);
        void Error(string message);
        void Error(string message, Exception ex);
    }

    public interface IIntegrationService
    {
        string GetApplicationVersion();
        string GetDataStorageDirectoryPath();
    }

    public interface IPaymentDataContext { }

    public interface IPaymentProcessor
    {
        string PaymentSystemKey { get; }
        string PaymentSystemName { get; }
        void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operations, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService operations, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context);
        void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context);
        void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context);
        void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void ReturnPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context);
        void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager);
        void OnPaymentDeleting(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
    }

    public interface INotificationService
    {
        Notification<Guid, ChequeExtensions> BillChequePrinting { get; }
        Notification<Guid, ShortenedChequeExtensions> CashChequePrinting { get; }
        IObservable<(IOrder order, IReadOnlyCollection<IPaymentItem> payments, IOperationService os, IViewManager vm)> BeforeDoCheque { get; }
        IObservable<(IOrder order, IUser user, IOperationService os, IViewManager vm)> BeforeOrderBill { get; }
        IObservable<(IOrder order, IPointOfSale pointOfSale, IOperationService os, IViewManager vm, INavigatingToPaymentScreenOperationContext context)> NavigatingToPaymentScreen { get; }
        IObservable<(IOrder order, Guid[] orders, IUser user)> OrderSplittedByCashRegisters { get; }
        IObservable<EntityChangedEventArgs<IOrder>> OrderChanged { get; }
        IObservable<EntityChangedEventArgs<IDeliveryOrder>> DeliveryOrderChanged { get; }
        IObservable<IScreen> ScreenChanged { get; }
        IObservable<(IOrder order, Guid reason, IUser user)> OrderStorned { get; }
        IObservable<(IReceiptPrinter printer, IViewManager vm)> CafeSessionClosing { get; }
        IObservable<(IPaymentScreenUpdatedContext screen, IViewManager vm)> PaymentScreenUpdated { get; }
    }

    /// <summary>A notification whose subscribers answer; the host collects the answers.</summary>
    public sealed class Notification<TArg, TResult>
    {
        private readonly List<Func<TArg, TResult>> handlers = new List<Func<TArg, TResult>>();

        public IDisposable Subscribe(Func<TArg, TResult> handler)
        {
            lock (handlers) handlers.Add(handler);
            return new Disposer(() => { lock (handlers) handlers.Remove(handler); });
        }

        public List<TResult> Raise(TArg arg)
        {
            Func<TArg, TResult>[] copy;
            lock (handlers) copy = handlers.ToArray();
            return copy.Select(h => h(arg)).ToList();
        }
    }

    public sealed class Disposer : IDisposable
    {
        private Action action;
        public Disposer(Action action) { this.action = action; }
        public void Dispose() { action?.Invoke(); action = null; }
    }

    public interface IOperationService
    {
        ICredentials AuthenticateByPin(string pin);
        IDisposable RegisterPaymentSystem(IPaymentProcessor processor, bool canProcessPaymentsFromOtherTerminals);
        IEnumerable<IPaymentType> GetActivePaymentTypes(string paymentSystemKey);
        IReadOnlyList<IDiscountType> GetDiscountTypes();
        IDisposable AddButtonToOrderEditScreen(string caption, Action<(IOrder order, IOperationService os, IViewManager vm)> callback);
        IDisposable AddButtonToDeliveryOrderEditScreen(string caption, bool showOnDeliveryList, bool showOnDeliveryEdit, Action<(IDeliveryOrder order, IOperationService os, IViewManager vm, (Guid paymentUid, string name, bool support_preauth, string payment_data) payment)> callback, string iconGeometry);
        IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager vm, IReceiptPrinter printer)> callback);
        IDisposable RegisterExternalOperation<TInput, TOutput>(string serviceName, string operationName, Func<(TInput data, string callerService, int callerModuleId, Guid callerTerminalId), TOutput> handler);
        TOutput CallExternalOperation<TInput, TOutput>(int moduleId, string serviceName, string operationName, TInput data, ITerminal terminal, ICredentials credentials, TimeSpan? timeout);
        IReadOnlyList<ITerminal> GetTerminals();
        ITerminal GetHostTerminal();
        IRestaurant GetHostRestaurant();
        IOrder GetOrderById(Guid orderId);
        IReserve GetReserveById(Guid reserveId);
        string TryGetOrderExternalDataByKey(IOrder order, string key);
        void TryEditCurrentOrder(Action<(IOrder order, IOperationService os, IViewManager vm)> edit);
        void TryEditCurrentPaymentScreen(Func<(IOrder order, IPaymentScreenUpdatedContext screen, IOperationService os), object> edit);
        IOrderSplitInfo NeedToSplitOrderBeforePayment(IOrder order);
        IPaymentItem AddPaymentItem(decimal sum, decimal? minSum, decimal? maxSum, IPaymentType type, IOrder order, ICredentials credentials);
        void DeletePaymentItem(IPaymentItem item, IOrder order, ICredentials credentials);
        void UnprocessPayment(IOrder order, IPaymentItem item, ICredentials credentials);
        void AddFlexibleSumDiscount(decimal sum, IDiscountType type, IOrder order, ICredentials credentials);
        void DeleteDiscount(IDiscount discount, IOrder order, ICredentials credentials);
        void ChangeReserveGuestsCount(int count, IReserve reserve, ICredentials credentials);
        void ChangeEstimatedOrderGuestsCount(int count, IOrder order, ICredentials credentials);
        IEditSession CreateEditSession();
        void SubmitChanges(IEditSession session, ICredentials credentials);
        IClient TryGetClientByPhone(string phone, ICredentials credentials);
        IClient GetClientById(Guid id);
        IClient CreateClient(Guid id, string name, List<PhoneDto> phones, string cardNumber, DateTime dateCreated, ICredentials credentials);
        void AddClientToOrder(IOrder order, IClient client, ICredentials credentials);
        void RemoveOrderClient(IOrder order, IClient client, ICredentials credentials);
        void AddNotificationMessage(string message, string source, TimeSpan? timeout);
        void AddWarningMessage(string message, string source, TimeSpan? timeout);
        void AddErrorMessage(string message, string source, TimeSpan? timeout);
        HierarchicalMenu GetHierarchicalMenu();
        IReadOnlyDictionary<ProductAndSize, decimal> GetStopListProductsRemainingAmounts();
        IReadOnlyList<IProductSize> GetProductScaleSizes(IProductScale scale);
        IReadOnlyList<IProductSize> GetDisabledSizesByProduct(IProduct product);
        decimal? GetPrice(IProduct product, IProductSize size, IPriceCategory priceCategory, DateTime time);
        IProductGroup TryGetParentByProduct(IProduct product);
        IProductGroup TryGetParentByProductGroup(IProductGroup group);
        IPrinterRef GetReportPrinter();
        void Print(IPrinterRef printer, XElement document, bool throwOnError);
    }
}

namespace Resto.Front.Api.Extensions
{
    public static class ObservableExtensions
    {
        public static IDisposable Subscribe<T>(this IObservable<T> source, Action<T> onNext) => source.Subscribe(new ActionObserver<T>(onNext));

        private sealed class ActionObserver<T> : IObserver<T>
        {
            private readonly Action<T> onNext;
            public ActionObserver(Action<T> onNext) { this.onNext = onNext; }
            public void OnNext(T value) => onNext(value);
            public void OnError(Exception error) { }
            public void OnCompleted() { }
        }
    }
}

namespace Resto.Front.Api.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginLicenseModuleIdAttribute : Attribute
    {
        public PluginLicenseModuleIdAttribute(int moduleId) { ModuleId = moduleId; }
        public int ModuleId { get; }
    }
}

namespace Resto.Front.Api.Exceptions
{
    public class LicenseRestrictionException : Exception { public LicenseRestrictionException(string message) : base(message) { } }
    public class PaymentSystemRegistrationException : Exception { public PaymentSystemRegistrationException(string message) : base(message) { } }
    public class PaymentActionCancelledException : Exception { }
    public class PaymentActionFailedException : Exception
    {
        public PaymentActionFailedException(string message, bool showMessage = true) : base(message) { ShowMessage = showMessage; }
        public bool ShowMessage { get; }
    }
    public class EntityUsingException : Exception { public EntityUsingException(string message) : base(message) { } }
    public class ConstraintViolationException : Exception { public ConstraintViolationException(string message) : base(message) { } }
}

namespace Resto.Front.Api.Data.Common
{
    public enum EntityEventType { Created, Updated, Removed }

    public sealed class EntityChangedEventArgs<T>
    {
        public EntityChangedEventArgs(T entity, EntityEventType eventType) { Entity = entity; EventType = eventType; }
        public T Entity { get; }
        public EntityEventType EventType { get; }
    }
}

namespace Resto.Front.Api.Data.Security
{
    public interface ICredentials { }
    public interface IUser { Guid Id { get; } string Name { get; } }
}

namespace Resto.Front.Api.Data.Organization
{
    public interface IPointOfSale { Guid Id { get; } string Name { get; } }
    public interface IRestaurant { string CrmId { get; } }
    public interface ITerminal { Guid Id { get; } string Name { get; } }
    public interface IOrderSplitInfo { IPointOfSale PointOfSale { get; } }
}

namespace Resto.Front.Api.Data.Organization.Sections
{
    public interface ITable { int Number { get; } }
}

namespace Resto.Front.Api.Data.Brd
{
    public interface IClient { Guid Id { get; } string Name { get; } }
    public interface IReserve { Guid Id { get; } int GuestsCount { get; } }
}

namespace Resto.Front.Api.Data.DataTransferObjects
{
    public class PhoneDto
    {
        public string PhoneValue { get; set; }
        public bool IsMain { get; set; }
    }
}

namespace Resto.Front.Api.Data.Kitchen
{
    public interface IKitchenOrder { Guid Id { get; } int Number { get; } }
}

namespace Resto.Front.Api.Data.Print
{
    public interface IPrinterRef { Guid Id { get; } bool CheckIsConfigured { get; } }
}

namespace Resto.Front.Api.Data.Cheques
{
    public class ChequeExtensions { public XElement AfterFooter { get; set; } }
    public class ShortenedChequeExtensions { public XElement AfterCheque { get; set; } }
    public class ReceiptSlip { public XElement Doc { get; set; } }

    public class ChequeAdditionalInfo
    {
        public ChequeAdditionalInfo(bool needPrintReceipt, string customerPhone, string customerEmail, string settlementPlace)
        {
            NeedPrintReceipt = needPrintReceipt;
            CustomerPhone = customerPhone;
            CustomerEmail = customerEmail;
            SettlementPlace = settlementPlace;
        }
        public bool NeedPrintReceipt { get; }
        public string CustomerPhone { get; }
        public string CustomerEmail { get; }
        public string SettlementPlace { get; }
    }
}

namespace Resto.Front.Api.Data.Payments
{
    public enum PaymentStatus { New, Processed, Storned }
    public interface IPaymentType { Guid Id { get; } string Name { get; } }
    public interface IDiscountType { Guid Id { get; } string Name { get; } }

    public interface IPaymentItem
    {
        Guid Id { get; }
        IPaymentType Type { get; }
        decimal Sum { get; }
        decimal? MinSum { get; }
        decimal? MaxSum { get; }
        bool IsPrepay { get; }
        PaymentStatus Status { get; }
    }
}

namespace Resto.Front.Api.Data.Assortment
{
    public enum ProductType { Dish, Goods, Modifier, Service }
    public interface IPriceCategory { }
    public interface IProductScale { Guid Id { get; } }
    public interface IProductSize { Guid Id { get; } string Name { get; } }
    public interface IProductCategory { string Name { get; } }
    public interface IMenuSection { string Name { get; } }
    public interface IGroupModifier { IProductGroup ProductGroup { get; } }
    public interface ISimpleModifier { IProduct Product { get; } }

    public interface IProductTemplate
    {
        IReadOnlyList<IGroupModifier> GetSplittableGroupModifiers(IPriceCategory priceCategory);
        IReadOnlyList<IGroupModifier> GetCommonGroupModifiers(IPriceCategory priceCategory);
        IReadOnlyList<ISimpleModifier> GetSplittableSimpleModifiers(IPriceCategory priceCategory);
        IReadOnlyList<ISimpleModifier> GetCommonSimpleModifiers(IPriceCategory priceCategory);
    }

    public interface IProduct
    {
        Guid Id { get; }
        string Name { get; }
        string Number { get; }
        bool IsActive { get; }
        ProductType Type { get; }
        IProductCategory Category { get; }
        IProductTemplate Template { get; }
        IProductScale Scale { get; }
        IReadOnlyList<IMenuSection> GetIncludedInMenuSections();
        IReadOnlyList<IGroupModifier> GetGroupModifiers(IPriceCategory priceCategory);
        IReadOnlyList<ISimpleModifier> GetSimpleModifiers(IPriceCategory priceCategory);
        IReadOnlyList<IProductSize> GetDisabledSizes();
    }

    public interface IProductGroup
    {
        Guid Id { get; }
        string Name { get; }
        IReadOnlyList<IProductGroup> GetChildGroups();
        IReadOnlyList<IProduct> GetChildProducts();
    }

    public sealed class HierarchicalMenu
    {
        public HierarchicalMenu(IReadOnlyList<IProductGroup> productGroups, IReadOnlyList<IProduct> products)
        {
            ProductGroups = productGroups;
            Products = products;
        }
        public IReadOnlyList<IProductGroup> ProductGroups { get; }
        public IReadOnlyList<IProduct> Products { get; }
    }

    public sealed class ProductAndSize
    {
        public ProductAndSize(IProduct product, IProductSize productSize) { Product = product; ProductSize = productSize; }
        public IProduct Product { get; }
        public IProductSize ProductSize { get; }
    }
}

namespace Resto.Front.Api.Data.Orders
{
    public enum OrderStatus { New, Bill, Closed, Deleted }
    public enum OrderItemStatus { Added, CookingStarted, Served }

    public interface IOrderGuestItem { Guid Id { get; } string Name { get; } }
    public interface IOrderItemComment { string Comment { get; } bool Deleted { get; } }
    public interface IDiscount { IDiscountType DiscountType { get; } IPaymentItem DiscountPaymentItem { get; } }
    public interface IDiscountItem { IDiscount Discount { get; } decimal DiscountSum { get; } }

    public interface IOrderRootItem { Guid Id { get; } bool Deleted { get; } }
    public interface IOrderCookingItem { decimal Amount { get; } }

    public interface IOrderModifierItem
    {
        IProduct Product { get; }
        decimal Price { get; }
        decimal Amount { get; }
        decimal ResultSum { get; }
    }

    public interface IOrderProductItem : IOrderRootItem, IOrderCookingItem
    {
        IProduct Product { get; }
        decimal Price { get; }
        decimal ResultSum { get; }
        OrderItemStatus Status { get; }
        IOrderItemComment Comment { get; }
        IReadOnlyList<IOrderModifierItem> AssignedModifiers { get; }
    }

    public interface IOrderCompoundItemComponent
    {
        IProduct Product { get; }
        decimal Price { get; }
        decimal Cost { get; }
        IReadOnlyList<IOrderModifierItem> Modifiers { get; }
    }

    public interface IOrderCompoundItem : IOrderRootItem, IOrderCookingItem
    {
        IOrderCompoundItemComponent PrimaryComponent { get; }
        IOrderCompoundItemComponent SecondaryComponent { get; }
        IReadOnlyList<IOrderModifierItem> CommonModifiers { get; }
    }

    public interface IOrder
    {
        Guid Id { get; }
        int Number { get; }
        int Revision { get; }
        OrderStatus Status { get; }
        IUser Waiter { get; }
        IUser Cashier { get; }
        Guid? ReserveId { get; }
        int? EstimatedGuestsCount { get; }
        decimal FullSum { get; }
        decimal ResultSum { get; }
        decimal ProcessedPaymentsSum { get; }
        IReadOnlyList<IOrderRootItem> Items { get; }
        IReadOnlyList<IOrderGuestItem> Guests { get; }
        IReadOnlyList<Resto.Front.Api.Data.Organization.Sections.ITable> Tables { get; }
        IReadOnlyList<IPaymentItem> Payments { get; }
        IReadOnlyList<IDiscountItem> AppliedDiscounts { get; }
        IReadOnlyList<IDiscountItem> PaymentDiscounts { get; }
    }

    public interface IDeliveryOrder : IOrder { }
}

namespace Resto.Front.Api.Data.Screens
{
    public interface IScreen { }
    public interface IScreenWithOrder : IScreen { IOrder Order { get; } }
    public interface IOrderEditScreen : IScreenWithOrder { }
}

namespace Resto.Front.Api.OperationContexts
{
    public interface INavigatingToPaymentScreenOperationContext { ChequeAdditionalInfo ChequeAdditionalInfo { get; set; } }
    public interface IPaymentScreenUpdatedContext { IReadOnlyList<IPaymentItem> Payments { get; } }
}

namespace Resto.Front.Api.Editors
{
    public interface IEditSession
    {
        bool HasChanges { get; }
        void DeletePaymentItem(IPaymentItem item, IOrder order);
    }
}

namespace Resto.Front.Api.Data.View
{
    public enum InputDialogTypes { Card, Phone, Number, String }
    public interface IInputDialogResult { }
    public sealed class StringInputDialogResult : IInputDialogResult { public StringInputDialogResult(string result) { Result = result; } public string Result { get; } }
    public sealed class CardInputDialogResult : IInputDialogResult { public CardInputDialogResult(string track2) { Track2 = track2; } public string Track2 { get; } }
    public sealed class BarcodeInputDialogResult : IInputDialogResult { public BarcodeInputDialogResult(string barcode) { Barcode = barcode; } public string Barcode { get; } }
    public sealed class PhoneInputDialogResult : IInputDialogResult { public PhoneInputDialogResult(string phoneNumber) { PhoneNumber = phoneNumber; } public string PhoneNumber { get; } }

    public class ExtendedInputDialogSettings
    {
        public bool EnablePhone { get; set; }
        public bool EnableCardSlider { get; set; }
        public bool EnableBarcode { get; set; }
        public string TabTitlePhone { get; set; }
        public string TabTitleBarcode { get; set; }
    }
}

namespace Resto.Front.Api.UI
{
    using Resto.Front.Api.Data.View;

    public interface IReceiptPrinter { void Print(ReceiptSlip slip); }

    public interface IViewManager
    {
        void ShowOkPopup(string title, string message);
        string ShowKeyboard(string title, string initialText, bool isMultiline);
        IInputDialogResult ShowInputDialog(string title, InputDialogTypes types);
        IInputDialogResult ShowExtendedInputDialog(string title, string hint, ExtendedInputDialogSettings settings);
        IInputDialogResult ShowExtendedKeyboardDialog(string title, string initialText, bool enableBarcode);
    }
}
