// Stand-in of the POS program: the plain order, client and payment data that the host part
// reads from its input files and hands to the plug-in through the API's interfaces.
using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization.Sections;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Devices;

namespace Brarovo.Front.Api.Host
{
    public sealed class Product : IProduct, IProductSize
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
        public string Number { get; set; }
        public string KitchenName { get; set; }
        public string MeasuringUnitName { get; set; }
        public string FastCode { get; set; }
    }

    public sealed class Section : IRestaurantSection
    {
        public string Name { get; set; }
    }

    public sealed class PaymentType : IPaymentType
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public PaymentTypeKind Kind { get; set; }
        public bool PrintCheque { get; set; } = true;
    }

    public sealed class PaymentItem : IPaymentItem
    {
        public PaymentType Type { get; set; }
        public decimal Sum { get; set; }
        public bool IsPrepay { get; set; }
        public PaymentStatus Status { get; set; }
        IPaymentType IPaymentItem.Type => Type;
        PaymentItemAdditionalData IPaymentItem.AdditionalData => null;
    }

    public sealed class OrderType : IOrderType
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
    }

    public sealed class DiscountItem : IDiscountItem, IDiscount, IDiscountType
    {
        public string Name { get; set; }
        public Dictionary<Guid, decimal> DiscountSumByOrderItemId { get; set; } = new Dictionary<Guid, decimal>();
        IDiscount IDiscountItem.Discount => this;
        IDiscountType IDiscount.DiscountType => this;
        IReadOnlyDictionary<Guid, decimal> IDiscountItem.DiscountSumByOrderItemId => DiscountSumByOrderItemId;
    }

    public sealed class ModifierItem : IOrderModifierItem
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public bool Deleted { get; set; }
        public Product Product { get; set; }
        public decimal Price { get; set; }
        public decimal Amount { get; set; }
        public decimal ResultSum { get; set; }
        public Section Kitchen { get; set; }
        public bool AmountIndependentOfParentAmount { get; set; }
        IProduct IOrderModifierItem.Product => Product;
        IRestaurantSection IOrderModifierItem.Kitchen => Kitchen;
    }

    public sealed class ProductItem : IOrderProductItem
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public bool Deleted { get; set; }
        public Product Product { get; set; }
        public Product Size { get; set; }
        public decimal Price { get; set; }
        public decimal Amount { get; set; }
        public decimal ResultSum { get; set; }
        public Section Kitchen { get; set; }
        public List<ModifierItem> Modifiers { get; set; } = new List<ModifierItem>();
        IProduct IOrderProductItem.Product => Product;
        IProductSize IOrderProductItem.Size => Size;
        IRestaurantSection IOrderProductItem.Kitchen => Kitchen;
        IReadOnlyList<IOrderModifierItem> IOrderProductItem.AssignedModifiers => Modifiers;
    }

    public sealed class CompoundComponent : IOrderCompoundItemComponent
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Product Product { get; set; }
        public decimal Price { get; set; }
        public decimal Cost { get; set; }
        public List<ModifierItem> Modifiers { get; set; } = new List<ModifierItem>();
        IProduct IOrderCompoundItemComponent.Product => Product;
        IReadOnlyList<IOrderModifierItem> IOrderCompoundItemComponent.Modifiers => Modifiers;
    }

    public sealed class CompoundItem : IOrderCompoundItem
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public bool Deleted { get; set; }
        public CompoundComponent PrimaryComponent { get; set; }
        public CompoundComponent SecondaryComponent { get; set; }
        public decimal Amount { get; set; }
        public Section Kitchen { get; set; }
        public List<ModifierItem> CommonModifiers { get; set; } = new List<ModifierItem>();
        IOrderCompoundItemComponent IOrderCompoundItem.PrimaryComponent => PrimaryComponent;
        IOrderCompoundItemComponent IOrderCompoundItem.SecondaryComponent => SecondaryComponent;
        IRestaurantSection IOrderCompoundItem.Kitchen => Kitchen;
        IReadOnlyList<IOrderModifierItem> IOrderCompoundItem.CommonModifiers => CommonModifiers;
    }

    public sealed class ServiceItem : IOrderServiceItem
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public bool Deleted { get; set; }
        public Product Service { get; set; }
        public decimal Cost { get; set; }
        public decimal ResultSum { get; set; }
        IProduct IOrderServiceItem.Service => Service;
    }

    public sealed class Order : IOrder
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public int Number { get; set; }
        public decimal ResultSum { get; set; }
        public List<ProductItem> Products { get; set; } = new List<ProductItem>();
        public List<CompoundItem> Compounds { get; set; } = new List<CompoundItem>();
        public List<ServiceItem> Services { get; set; } = new List<ServiceItem>();
        public List<PaymentItem> Payments { get; set; } = new List<PaymentItem>();
        public List<Guid> CustomerIds { get; set; } = new List<Guid>();
        public OrderType OrderType { get; set; }
        public List<DiscountItem> Discounts { get; set; } = new List<DiscountItem>();
        public List<string> FiscalChequeNumbers { get; set; } = new List<string>();
        public Dictionary<string, string> ExternalData { get; set; } = new Dictionary<string, string>();

        IReadOnlyList<IOrderItem> IOrder.Items =>
            Products.Cast<IOrderItem>().Concat(Compounds).Concat(Services).ToList();
        IReadOnlyList<IPaymentItem> IOrder.Payments => Payments;
        IReadOnlyList<Guid> IOrder.CustomerIds => CustomerIds;
        IOrderType IOrder.OrderType => OrderType;
        IReadOnlyList<IDiscountItem> IOrder.AppliedDiscounts => Discounts;
        IReadOnlyList<string> IOrder.FiscalChequeNumbers => FiscalChequeNumbers;
        IReadOnlyDictionary<string, string> IOrder.ExternalData => ExternalData;
    }

    public sealed class Client : IClient
    {
        public Guid Id { get; set; }
        public string CardNumber { get; set; }
    }

    public sealed class User : IUser
    {
        public string Name { get; set; }
    }

    public sealed class CashRegisterInfo : ICashRegisterInfo
    {
        public Guid Id { get; set; }
    }
}
