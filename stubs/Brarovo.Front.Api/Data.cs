// Stand-in of the POS program's plug-in API: the order, assortment, payment, client, security and
// view data that the plug-in reads. Plain classes that the host fills in.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml.Linq;
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Organization.Sections;
using Brarovo.Front.Api.Data.Payments;

namespace Brarovo.Front.Api.Data.Common
{
    public interface IEntity
    {
        Guid Id { get; }
    }
}

namespace Brarovo.Front.Api.Data.Assortment
{
    public interface IProduct
    {
        Guid Id { get; }
        string Name { get; }
        string Number { get; }
        string KitchenName { get; }
        string MeasuringUnitName { get; }
        string FastCode { get; }
    }

    public interface IProductSize
    {
        string Name { get; }
    }
}

namespace Brarovo.Front.Api.Data.Organization.Sections
{
    public interface IRestaurantSection
    {
        string Name { get; }
    }
}

namespace Brarovo.Front.Api.Data.Organization
{
    public sealed class CurrencySettings
    {
        public NumberFormatInfo FormatInfo { get; set; }
        public decimal MinimumDenomination { get; set; }
    }

    public interface IRestaurant
    {
        CurrencySettings Currency { get; }
    }
}

namespace Brarovo.Front.Api.Data.Payments
{
    public enum PaymentTypeKind
    {
        Cash,
        Card,
        Credit,
        External
    }

    public interface IPaymentType
    {
        Guid Id { get; }
        string Name { get; }
        PaymentTypeKind Kind { get; }
        bool PrintCheque { get; }
    }
}

namespace Brarovo.Front.Api.Data.Brd
{
    public interface IClient
    {
        Guid Id { get; }
        string CardNumber { get; }
    }
}

namespace Brarovo.Front.Api.Data.Security
{
    public interface ICredentials
    {
    }

    public interface IUser
    {
        string Name { get; }
    }
}

namespace Brarovo.Front.Api.Data.Orders
{
    public enum PaymentStatus
    {
        Active,
        Deleted
    }

    public class PaymentItemAdditionalData
    {
    }

    public sealed class CreditPaymentItemAdditionalData : PaymentItemAdditionalData
    {
    }

    public interface IPaymentItem
    {
        IPaymentType Type { get; }
        decimal Sum { get; }
        bool IsPrepay { get; }
        PaymentStatus Status { get; }
        PaymentItemAdditionalData AdditionalData { get; }
    }

    public interface IOrderType
    {
        Guid Id { get; }
        string Name { get; }
    }

    public interface IDiscountType
    {
        string Name { get; }
    }

    public interface IDiscount
    {
        IDiscountType DiscountType { get; }
    }

    public interface IDiscountItem
    {
        IDiscount Discount { get; }
        IReadOnlyDictionary<Guid, decimal> DiscountSumByOrderItemId { get; }
    }

    public interface IOrderItem
    {
        Guid Id { get; }
        bool Deleted { get; }
    }

    public interface IOrderModifierItem : IOrderItem
    {
        IProduct Product { get; }
        decimal Price { get; }
        decimal Amount { get; }
        decimal ResultSum { get; }
        IRestaurantSection Kitchen { get; }
        bool AmountIndependentOfParentAmount { get; }
    }

    public interface IOrderProductItem : IOrderItem
    {
        IProduct Product { get; }
        IProductSize Size { get; }
        decimal Price { get; }
        decimal Amount { get; }
        decimal ResultSum { get; }
        IRestaurantSection Kitchen { get; }
        IReadOnlyList<IOrderModifierItem> AssignedModifiers { get; }
    }

    public interface IOrderCompoundItemComponent
    {
        Guid Id { get; }
        IProduct Product { get; }
        decimal Price { get; }
        decimal Cost { get; }
        IReadOnlyList<IOrderModifierItem> Modifiers { get; }
    }

    public interface IOrderCompoundItem : IOrderItem
    {
        IOrderCompoundItemComponent PrimaryComponent { get; }
        IOrderCompoundItemComponent SecondaryComponent { get; }
        decimal Amount { get; }
        IRestaurantSection Kitchen { get; }
        IReadOnlyList<IOrderModifierItem> CommonModifiers { get; }
    }

    public interface IOrderServiceItem : IOrderItem
    {
        IProduct Service { get; }
        decimal Cost { get; }
        decimal ResultSum { get; }
    }

    public interface IOrder
    {
        Guid Id { get; }
        int Number { get; }
        decimal ResultSum { get; }
        IReadOnlyList<IOrderItem> Items { get; }
        IReadOnlyList<IPaymentItem> Payments { get; }
        IReadOnlyList<Guid> CustomerIds { get; }
        IOrderType OrderType { get; }
        IReadOnlyList<IDiscountItem> AppliedDiscounts { get; }
        IReadOnlyList<string> FiscalChequeNumbers { get; }
        IReadOnlyDictionary<string, string> ExternalData { get; }
    }
}

namespace Brarovo.Front.Api.Data.Print
{
    /// <summary>A printable document: its markup is the XML that the printer renders.</summary>
    public class Document
    {
        public XElement Markup { get; set; }

        public static explicit operator Document(XElement markup)
        {
            return new Document { Markup = markup };
        }
    }
}

namespace Brarovo.Front.Api.Data.View
{
    public enum ButtonWidth
    {
        Medium
    }

    public enum NumericInputMode
    {
        Normal
    }

    public sealed class ExtendedInputDialogSettings
    {
        public bool EnableBarcode { get; set; }
        public bool EnableCardSlider { get; set; }
        public bool EnablePhone { get; set; }
        public NumericInputMode NumericInputMode { get; set; }
        public string TabTitleNumericString { get; set; }
    }

    public interface IInputDialogResult
    {
    }

    public sealed class StringInputDialogResult : IInputDialogResult
    {
        public StringInputDialogResult(string result)
        {
            Result = result;
        }

        public string Result { get; }
    }
}
