// Stands in for the iikoFront plugin API: only the types and members that the plugin uses.
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Plugin;

namespace Resto.Front.Api
{
    public interface IFrontPlugin : IDisposable
    {
    }

    /// <summary>
    /// The services the front hands to the plugin it loads.
    /// </summary>
    public static class PluginContext
    {
        public static IOperationService Operations { get; private set; }
        public static INotificationService Notifications { get; private set; }
        public static ILog Log { get; private set; }
        public static IIntegrationService Integration { get; private set; }

        /// <summary>
        /// These properties stay null until a caller runs Initialize, so a plugin that reads
        /// PluginContext before then gets null here; in iikoFront the front fills them itself
        /// before it creates the plugin.
        /// </summary>
        public static void Initialize(IOperationService operations, INotificationService notifications, ILog log, IIntegrationService integration)
        {
            Operations = operations;
            Notifications = notifications;
            Log = log;
            Integration = integration;
        }
    }

    public interface IOperationService
    {
        IReadOnlyList<IPaymentType> GetActivePaymentTypes(string paymentSystemKey);
        IDisposable RegisterPaymentSystem(IPaymentProcessor processor, bool canProcessPaymentsOnAllTerminals);
        IDisposable RegisterExternalOperation<TRequest, TResponse>(string operationName, Func<TRequest, TResponse> handler);
        TResponse CallExternalOperation<TRequest, TResponse>(int moduleId, string pluginName, string operationName, TRequest request, ITerminal terminal);
        IReadOnlyList<IOrder> GetOrders(bool includeDeleted, bool includeDeliveries);
        IOrder TryGetOrderById(Guid orderId);
        IOrder GetOrderById(Guid orderId);
        IEditSession CreateEditSession();
        void SubmitChanges(IEditSession editSession, ICredentials credentials);
        ICredentials AuthenticateByPin(string pin);
        ICredentials AuthenticateByUser(IUser user, Guid clientId);
        IUser TryGetUserById(Guid userId);
        void AddWarningMessage(string message, string source);
        void PrintOrderItems(IOrder order, IReadOnlyList<IOrderCookingItem> items, ICredentials credentials);
        void BillOrder(IOrder order, int printerTimeout, ICredentials credentials);
        void PayOrder(IOrder order, bool silently, ICredentials credentials, ChequeAdditionalInfo chequeAdditionalInfo);
        IRestaurant GetHostRestaurant();
        IReadOnlyList<ITerminal> GetTerminals();
        ITerminal GetHostTerminal();
    }

    public interface INotificationService
    {
        IObservable<EntityChangedEventArgs<IOrder>> OrderChanged { get; }
        Subscriptions<Guid, BillCheque> BillChequePrinting { get; }
        IObservable<EntityChangedEventArgs<ICafeSession>> CafeSessionChanged { get; }
        IObservable<IReadOnlyCollection<IUser>> UserSessionChanged { get; }
        IObservable<ICafeSession> CafeSessionOpening { get; }
        IObservable<ICafeSession> CafeSessionClosing { get; }
    }

    /// <summary>
    /// Handlers that answer a notification with a value, such as the bill footer.
    /// </summary>
    public sealed class Subscriptions<TArgument, TResult>
    {
        private readonly List<Func<TArgument, TResult>> handlers = new List<Func<TArgument, TResult>>();

        public IDisposable Subscribe(Func<TArgument, TResult> handler)
        {
            lock (handlers) handlers.Add(handler);
            return System.Reactive.Disposables.Disposable.Create(() => { lock (handlers) handlers.Remove(handler); });
        }

        public List<TResult> Invoke(TArgument argument)
        {
            lock (handlers) return handlers.ConvertAll(a => a(argument));
        }
    }
}

namespace Resto.Front.Api.Plugin
{
    public interface ILog
    {
        void Info(string message);
        void Warn(string message);
        void Error(string message);
        void Error(string message, Exception exception);
    }

    public interface IIntegrationService
    {
        string GetDataStorageDirectoryPath();
    }
}

namespace Resto.Front.Api.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginLicenseModuleIdAttribute : Attribute
    {
        public PluginLicenseModuleIdAttribute(int moduleId)
        {
            ModuleId = moduleId;
        }

        public int ModuleId { get; }
    }
}

namespace Resto.Front.Api.Exceptions
{
    public class PaymentActionFailedException : Exception
    {
        public PaymentActionFailedException(string message, bool canRetry) : base(message)
        {
        }

        public string Details { get; init; }
    }

    public class EntityAlreadyInUseException : Exception
    {
    }
}

namespace Resto.Front.Api.UI
{
    public interface IViewManager
    {
        bool ShowYesNoPopup(string title, string message);
    }
}

namespace Resto.Front.Api.Editors.Stubs
{
    public interface IPaymentItemStub
    {
    }
}

namespace Resto.Front.Api.Editors
{
    using Resto.Front.Api.Editors.Stubs;

    public interface IEditSession
    {
        IPaymentItemStub AddPaymentItem(decimal sum, IPaymentItemAdditionalData additionalData, IPaymentType paymentType, IOrder order);
        void ChangePaymentItemSum(decimal sum, decimal? minSum, decimal? maxSum, IPaymentItemStub paymentItem, IOrder order);
        void DeletePaymentItem(IPaymentItem paymentItem, IOrder order);
    }
}
