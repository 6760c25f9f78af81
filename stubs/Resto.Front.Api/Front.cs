// Stands in for iikoFront: a plain in-memory front that loads one plugin, hands it its services
// and does for it what the front does. It licenses nothing: the plugin's own checks stay as they are.
// The one plugin instance serves every terminal of this front.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using System.Reflection;
using System.Xml.Linq;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Editors.Stubs;
using Resto.Front.Api.Plugin;

namespace Resto.Front.Api.InMemory
{
    public class Front : IOperationService, INotificationService, ILog, IIntegrationService
    {
        private readonly string dataDirectory;
        private readonly Subject<EntityChangedEventArgs<IOrder>> orderChanged = new Subject<EntityChangedEventArgs<IOrder>>();
        private readonly Subject<EntityChangedEventArgs<ICafeSession>> cafeSessionChanged = new Subject<EntityChangedEventArgs<ICafeSession>>();
        private readonly Subject<IReadOnlyCollection<IUser>> userSessionChanged = new Subject<IReadOnlyCollection<IUser>>();
        private readonly Subject<ICafeSession> cafeSessionOpening = new Subject<ICafeSession>();
        private readonly Subject<ICafeSession> cafeSessionClosing = new Subject<ICafeSession>();
        private readonly Dictionary<string, Delegate> operations = new Dictionary<string, Delegate>();
        private string plugin;

        public Front(string dataDirectory)
        {
            this.dataDirectory = dataDirectory;
            Terminals.Add(HostTerminal);
            PluginContext.Initialize(this, this, this, this);
        }

        public ITerminal HostTerminal { get; } = new Terminal(Guid.NewGuid(), "Host");
        public List<ITerminal> Terminals { get; } = new List<ITerminal>();
        /// <summary>
        /// IikoUid is a fixed string here unless a caller replaces Restaurant, whereas the real
        /// front reports the uid of its own restaurant.
        /// </summary>
        public IRestaurant Restaurant { get; set; } = new Restaurant("restaurant-1");
        public List<User> Users { get; } = new List<User>();
        public List<PaymentType> PaymentTypes { get; } = new List<PaymentType>();
        public List<FrontOrder> Orders { get; } = new List<FrontOrder>();
        public ConcurrentQueue<string> Warnings { get; } = new ConcurrentQueue<string>();
        public Dictionary<string, IPaymentProcessor> PaymentSystems { get; } = new Dictionary<string, IPaymentProcessor>();
        public ICafeSession CafeSession { get; private set; }

        /// <summary>
        /// Creates the plugin from its class, known to the front by its module id and assembly name.
        /// </summary>
        public IFrontPlugin LoadPlugin(Type pluginType)
        {
            plugin = $"{pluginType.GetCustomAttribute<PluginLicenseModuleIdAttribute>().ModuleId}/{pluginType.Assembly.GetName().Name}";
            return (IFrontPlugin)Activator.CreateInstance(pluginType);
        }

        public User AddUser(string name, string cellPhone, string pin, params string[] roles)
        {
            var user = new User { Name = name, CellPhone = cellPhone, Pin = pin, Roles = roles };
            Users.Add(user);
            return user;
        }

        // The cashier's actions.
        public FrontOrder AddOrder(FrontOrder order)
        {
            lock (Orders)
            {
                order.Number = Orders.Count + 1;
                Orders.Add(order);
            }
            Changed(order, EntityEventType.Added);
            return order;
        }

        public void ChangeOrder(IOrder order)
        {
            Changed(order, EntityEventType.Updated);
        }

        public void DeleteOrder(FrontOrder order)
        {
            order.Status = OrderStatus.Deleted;
            Changed(order, EntityEventType.Removed);
        }

        /// <summary>
        /// Prints the bill and gives back the footer that the plugin adds to it.
        /// </summary>
        public XElement PrintBill(IOrder order)
        {
            ((FrontOrder)order).Status = OrderStatus.Bill;
            Changed(order, EntityEventType.Updated);
            return BillChequePrinting.Invoke(order.Id).FirstOrDefault()?.BeforeFooter;
        }

        public void OpenCafeSession(User manager)
        {
            var session = new CafeSession(manager);
            cafeSessionOpening.OnNext(session);
            CafeSession = session;
            cafeSessionChanged.OnNext(new EntityChangedEventArgs<ICafeSession>(session, EntityEventType.Added));
        }

        public void CloseCafeSession()
        {
            cafeSessionClosing.OnNext(CafeSession);
            CafeSession = null;
        }

        public void LogIn(User user, bool open = true)
        {
            user.IsSessionOpen = open;
            userSessionChanged.OnNext(new[] { user });
        }

        /// <summary>
        /// Adding a payment by hand asks its payment system for the data first, which may refuse.
        /// </summary>
        public void AddPaymentByHand(FrontOrder order, PaymentType type, User cashier)
        {
            ProcessorOf(type)?.CollectData(order.Id, type.Id, cashier, null, new ViewManager(true), null);
            order.PaymentItems.Add(new PaymentItem { Type = type, Sum = order.ResultSum - order.PaymentItems.Sum(a => a.Sum) });
            Changed(order, EntityEventType.Updated);
        }

        /// <summary>
        /// Returns the processed payments of an order through their payment systems; a payment
        /// system that throws aborts the return. The answer is what the cashier says to questions.
        /// </summary>
        public void ReturnPayment(FrontOrder order, bool withoutOrder, bool answer)
        {
            foreach (var item in order.PaymentItems.Where(a => a.IsProcessed).ToList())
            {
                if (withoutOrder)
                    ProcessorOf(item.Type)?.ReturnPaymentWithoutOrder(item.Sum, order.Id, item.Type.Id, null, order.Cashier, null, new ViewManager(answer));
                else
                    ProcessorOf(item.Type)?.ReturnPayment(item.Sum, order.Id, item.Type.Id, Guid.NewGuid(), null, order.Cashier, null, new ViewManager(answer), null);
                order.PaymentItems.Remove(item);
            }
            Changed(order, EntityEventType.Updated);
        }

        private void Changed(IOrder order, EntityEventType type)
        {
            orderChanged.OnNext(new EntityChangedEventArgs<IOrder>(order, type));
        }

        private IPaymentProcessor ProcessorOf(IPaymentType type)
        {
            return PaymentSystems.GetValueOrDefault(((PaymentType)type).PaymentSystemKey ?? "");
        }

        // INotificationService
        public IObservable<EntityChangedEventArgs<IOrder>> OrderChanged => orderChanged;
        public Subscriptions<Guid, BillCheque> BillChequePrinting { get; } = new Subscriptions<Guid, BillCheque>();
        public IObservable<EntityChangedEventArgs<ICafeSession>> CafeSessionChanged => cafeSessionChanged;
        public IObservable<IReadOnlyCollection<IUser>> UserSessionChanged => userSessionChanged;
        public IObservable<ICafeSession> CafeSessionOpening => cafeSessionOpening;
        public IObservable<ICafeSession> CafeSessionClosing => cafeSessionClosing;

        // IOperationService
        public IReadOnlyList<IPaymentType> GetActivePaymentTypes(string paymentSystemKey)
        {
            return PaymentTypes.Where(a => a.PaymentSystemKey == paymentSystemKey).ToList();
        }

        public IDisposable RegisterPaymentSystem(IPaymentProcessor processor, bool canProcessPaymentsOnAllTerminals)
        {
            // canProcessPaymentsOnAllTerminals is ignored in this stub, unlike the real front,
            // where it decides whether other terminals may process payments of this system.
            PaymentSystems[processor.PaymentSystemKey] = processor;
            return Disposable.Create(() => PaymentSystems.Remove(processor.PaymentSystemKey));
        }

        public IDisposable RegisterExternalOperation<TRequest, TResponse>(string operationName, Func<TRequest, TResponse> handler)
        {
            var key = $"{plugin}/{operationName}";
            operations[key] = handler;
            return Disposable.Create(() => operations.Remove(key));
        }

        public TResponse CallExternalOperation<TRequest, TResponse>(int moduleId, string pluginName, string operationName, TRequest request, ITerminal terminal)
        {
            // The handler runs in this process for any terminal in the list, whereas the real
            // front passes the call to the plugin running on that terminal.
            if (!Terminals.Contains(terminal) || !operations.TryGetValue($"{moduleId}/{pluginName}/{operationName}", out var handler))
                throw new InvalidOperationException($"No operation {operationName} of {pluginName} ({moduleId}) on terminal {terminal?.Name}");
            return ((Func<TRequest, TResponse>)handler)(request);
        }

        public IReadOnlyList<IOrder> GetOrders(bool includeDeleted, bool includeDeliveries)
        {
            lock (Orders)
                return Orders.Where(a => (includeDeleted || a.Status != OrderStatus.Deleted) && (includeDeliveries || !(a is IDeliveryOrder))).ToList();
        }

        public IOrder TryGetOrderById(Guid orderId)
        {
            lock (Orders)
                return Orders.FirstOrDefault(a => a.Id == orderId);
        }

        public IOrder GetOrderById(Guid orderId)
        {
            return TryGetOrderById(orderId) ?? throw new KeyNotFoundException($"Order {orderId} not found");
        }

        public IEditSession CreateEditSession()
        {
            return new EditSession();
        }

        public void SubmitChanges(IEditSession editSession, ICredentials credentials)
        {
            var session = (EditSession)editSession;
            session.Changes.ForEach(a => a());
            foreach (var order in session.Orders.Distinct())
                Changed(order, EntityEventType.Updated);
        }

        public ICredentials AuthenticateByPin(string pin)
        {
            return new Credentials(Users.FirstOrDefault(a => a.Pin == pin) ?? throw new UnauthorizedAccessException("Unknown PIN"));
        }

        public ICredentials AuthenticateByUser(IUser user, Guid clientId)
        {
            return new Credentials(user);
        }

        public IUser TryGetUserById(Guid userId)
        {
            return Users.FirstOrDefault(a => a.Id == userId);
        }

        public void AddWarningMessage(string message, string source)
        {
            // Here the warning only goes to the console and the Warnings queue, whereas the real
            // front shows it to the user on its screen.
            Warn($"{source}: {message}");
            Warnings.Enqueue(message);
        }

        public void PrintOrderItems(IOrder order, IReadOnlyList<IOrderCookingItem> items, ICredentials credentials)
        {
            // Only stamps PrintTime on the items, whereas the real front sends them to the kitchen
            // printers.
            foreach (RootItem item in items)
                item.PrintTime = DateTime.Now;
            Changed(order, EntityEventType.Updated);
        }

        public void BillOrder(IOrder order, int printerTimeout, ICredentials credentials)
        {
            // printerTimeout and credentials are ignored and nothing is printed, whereas the real
            // front prints the bill cheque.
            PrintBill(order);
        }

        /// <summary>
        /// Processes the order's payments through their payment systems and closes the order; it
        /// refuses when the payments do not cover the order.
        /// </summary>
        public void PayOrder(IOrder order, bool silently, ICredentials credentials, ChequeAdditionalInfo chequeAdditionalInfo)
        {
            var frontOrder = (FrontOrder)order;
            if (frontOrder.PaymentItems.Sum(a => a.Sum) < order.ResultSum)
                throw new InvalidOperationException($"Payments do not cover the order sum {order.ResultSum}");
            var cashier = ((Credentials)credentials)?.User;
            foreach (var item in frontOrder.PaymentItems.Where(a => !a.IsProcessed))
            {
                if (silently)
                    ProcessorOf(item.Type)?.PaySilently(item.Sum, order, item, Guid.NewGuid(), null, cashier, null, null);
                else
                    ProcessorOf(item.Type)?.Pay(item.Sum, order, item, Guid.NewGuid(), null, cashier, this, null, new ViewManager(true), null);
                item.IsProcessed = true;
            }
            frontOrder.Status = OrderStatus.Closed;
            Changed(order, EntityEventType.Updated);
        }

        public IRestaurant GetHostRestaurant()
        {
            return Restaurant;
        }

        public IReadOnlyList<ITerminal> GetTerminals()
        {
            return Terminals.ToList();
        }

        public ITerminal GetHostTerminal()
        {
            return HostTerminal;
        }

        // ILog
        public void Info(string message)
        {
            // Log lines go to the console here, not to the plugin's log files as in the real
            // front.
            Console.WriteLine($"{DateTime.Now:HH:mm:ss} INFO {message}");
        }

        public void Warn(string message)
        {
            Console.WriteLine($"{DateTime.Now:HH:mm:ss} WARN {message}");
        }

        public void Error(string message)
        {
            Console.WriteLine($"{DateTime.Now:HH:mm:ss} ERROR {message}");
        }

        public void Error(string message, Exception exception)
        {
            Error($"{message}: {exception}");
        }

        // IIntegrationService
        public string GetDataStorageDirectoryPath()
        {
            return dataDirectory;
        }

        /// <summary>
        /// Keeps the payment changes until they are submitted.
        /// </summary>
        private class EditSession : IEditSession
        {
            public readonly List<Action> Changes = new List<Action>();
            public readonly List<IOrder> Orders = new List<IOrder>();

            public IPaymentItemStub AddPaymentItem(decimal sum, IPaymentItemAdditionalData additionalData, IPaymentType paymentType, IOrder order)
            {
                var item = new PaymentItem { Type = paymentType, Sum = sum };
                Change(order, () => ((FrontOrder)order).PaymentItems.Add(item));
                return item;
            }

            public void ChangePaymentItemSum(decimal sum, decimal? minSum, decimal? maxSum, IPaymentItemStub paymentItem, IOrder order)
            {
                Change(order, () => ((PaymentItem)paymentItem).Sum = sum);
            }

            public void DeletePaymentItem(IPaymentItem paymentItem, IOrder order)
            {
                Change(order, () => ((FrontOrder)order).PaymentItems.Remove((PaymentItem)paymentItem));
            }

            private void Change(IOrder order, Action change)
            {
                Changes.Add(change);
                Orders.Add(order);
            }
        }
    }
}
