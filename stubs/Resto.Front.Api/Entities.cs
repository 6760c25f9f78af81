// Stands in for iikoFront: the in-memory entities of the front (users, payment types, orders and
// their items), which the front hands to the plugin through the API interfaces.
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.InMemory
{
    public record Terminal(Guid Id, string Name) : ITerminal;

    public record Restaurant(string IikoUid) : IRestaurant;

    public record CafeSession(IUser ResponsibleManager) : ICafeSession;

    public record Role(string Name) : IRole;

    public record Credentials(IUser User) : ICredentials;

    public record Table(int Number) : ITable;

    public record Reserve(ReserveStatus Status) : IReserve;

    public record Product(string Name, string Description = "") : IProduct;

    public record PaymentType(Guid Id, string Name, string PaymentSystemKey) : IPaymentType;

    /// <summary>
    /// Answers every Yes/No question with the answer the caller set, printing the question.
    /// </summary>
    public record ViewManager(bool Answer) : IViewManager
    {
        public bool ShowYesNoPopup(string title, string message)
        {
            Console.WriteLine($"{title}: {message} -> {(Answer ? "Yes" : "No")}");
            return Answer;
        }
    }

    public class User : IUser
    {
        public Guid Id { get; } = Guid.NewGuid();
        public string Name { get; set; }
        public string CellPhone { get; set; }
        public string Pin { get; set; }
        public string[] Roles { get; set; } = new string[0];
        public bool IsSessionOpen { get; set; }

        public IEnumerable<IRole> GetUserRoles()
        {
            return Roles.Select(a => new Role(a));
        }
    }

    public class PaymentItem : IPaymentItem
    {
        public IPaymentType Type { get; set; }
        public decimal Sum { get; set; }
        public bool IsProcessed { get; set; }
    }

    public abstract class RootItem : IOrderRootItem, IOrderCookingItem
    {
        public bool Deleted { get; set; }
        public DateTime? PrintTime { get; set; }
        public abstract decimal Total { get; }
    }

    /// <summary>
    /// A product line; the same class serves as a modifier and as a part of a compound item.
    /// </summary>
    public class ProductItem : RootItem, IOrderProductItem, IOrderModifierItem, IOrderCompoundItemComponent
    {
        public ProductItem(string name, decimal price, decimal amount = 1, params ProductItem[] modifiers)
        {
            Product = new Product(name);
            Price = price;
            Amount = amount;
            AssignedModifiers = modifiers;
        }

        public Guid Id { get; } = Guid.NewGuid();
        public IProduct Product { get; set; }
        public decimal? TaxPercent { get; set; }
        public decimal Price { get; set; }
        public decimal Amount { get; set; }
        public decimal ResultSum => Price * Amount;
        public IReadOnlyList<IOrderModifierItem> AssignedModifiers { get; set; }
        public IReadOnlyList<IOrderModifierItem> Modifiers => AssignedModifiers;
        public override decimal Total => ResultSum + AssignedModifiers.Sum(a => a.ResultSum);
    }

    public class CompoundItem : RootItem, IOrderCompoundItem
    {
        public decimal Amount { get; set; } = 1;
        public IOrderCompoundItemComponent PrimaryComponent { get; set; }
        public IOrderCompoundItemComponent SecondaryComponent { get; set; }
        public IReadOnlyList<IOrderModifierItem> CommonModifiers { get; set; } = new ProductItem[0];
        public override decimal Total => new[] { PrimaryComponent, SecondaryComponent }.OfType<ProductItem>().Sum(a => a.Total) + CommonModifiers.Sum(a => a.ResultSum);
    }

    public class FrontOrder : IOrder
    {
        public Guid Id { get; } = Guid.NewGuid();
        public int Number { get; set; }
        public OrderStatus Status { get; set; }
        public IReadOnlyList<ITable> Tables { get; set; } = new Table[0];
        public IUser Waiter { get; set; }
        public IUser Cashier { get; set; }
        public bool IsBanquetOrder { get; set; }
        public IReserve Reserve { get; set; }
        public IReadOnlyList<IOrderRootItem> Items { get; set; } = new RootItem[0];
        public List<PaymentItem> PaymentItems { get; } = new List<PaymentItem>();
        public decimal ResultSum => Items.OfType<RootItem>().Where(a => !a.Deleted).Sum(a => a.Total);
        /// <summary>
        /// FullSum equals ResultSum in this stub because it applies no discounts, whereas the real
        /// front gives the sum before discounts in FullSum.
        /// </summary>
        public decimal FullSum => ResultSum;
        public decimal ProcessedPaymentsSum => PaymentItems.Where(a => a.IsProcessed).Sum(a => a.Sum);
        IReadOnlyList<IPaymentItem> IOrder.Payments => PaymentItems;
    }

    public class DeliveryOrder : FrontOrder, IDeliveryOrder
    {
    }
}
