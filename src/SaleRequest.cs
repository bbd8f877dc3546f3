/*
 * Builds a sale for the register from several parts: payment amounts by cash, card, partial
 * payment and prepayment; an optional extra prepayment split by department; the sold items with
 * their discounts; e-marks; and optional card-terminal data. TorvoNiaSaleRequest is unsealed and
 * is extended by SaleRequestWithCardTransfer, which adds fields to the same payload.
 */
using Brarovo.Front.Api.Attributes.JetBrains;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Brarovo.Front.Api.Data.Orders;
using System.Runtime.ExceptionServices;

namespace Brarovo.Front.Api.TorvoNia
{
    [DataContract]
    public sealed class TorvoNiaSaleItem
    {
        [DataMember(Name = "dep")]
        public int Department;
        [DataMember(Name = "qty")]
        public decimal Quantity;
        [DataMember(Name = "price")]
        public decimal Price;
        /// <summary>
        /// The discount fields are nullable and have no EmitDefaultValue setting, so a null value
        /// is still written rather than left out.
        /// </summary>
        [DataMember(Name = "discount")]
        public decimal? Discount;
        [DataMember(Name = "discountType")]
        public decimal? DiscountType;
        [DataMember(Name = "additionalDiscount")]
        public decimal? AdditionalDiscount;
        [DataMember(Name = "additionalDiscountType")]
        public decimal? AdditionalDiscountType;
        [DataMember(Name = "productCode")]
        public string Code;
        [DataMember(Name = "productName")]
        public string Name;
        [DataMember(Name = "unit")]
        public string Unit;
        [DataMember(Name = "adgCode")]
        public string AdgCode;
    }

    /// <summary>
    /// Extra prepayment for one department, split into a card part and a cash part.
    /// </summary>
    [DataContract]
    public sealed class TorvoNiaExtraPrepayment
    {
        [DataMember(Name = "card")]
        public decimal Card;

        [DataMember(Name = "dep")]
        public int Department;

        [DataMember(Name = "cash")]
        public decimal Cash;
    }

    [DataContract]
    public class TorvoNiaSaleRequest
    {
        [DataMember(Name = "seq")]
        public int RequestNumber;

        [DataMember(Name = "paidAmount")]
        public decimal PaidAmount;

        [DataMember(Name = "paidAmountCard")]
        public decimal PaidAmountCard;

        [DataMember(Name = "partialAmount")]
        public decimal PartialAmount;

        [DataMember(Name = "prePaymentAmount")]
        public decimal PrePaymentAmount;

        /// <summary>
        /// Omitted while null, so a sale without an extra prepayment sends no "extraPrepayment"
        /// key.
        /// </summary>
        [DataMember(Name = "extraPrepayment", EmitDefaultValue = false)]
        public TorvoNiaExtraPrepayment ExtraPrepayment;

        [DataMember(Name = "useExtPOS")]
        public bool UseExtPos;

        [DataMember(Name = "mode")]
        public int Mode;

        [DataMember(Name = "items")]
        public TorvoNiaSaleItem[] SaleItems;

        [DataMember(Name = "eMarks")]
        public List<string> SaleMarks;

        /// <summary>
        /// Omitted only while null; 0 is not the default of int?, so a value of 0 is still sent.
        /// </summary>
        [DataMember(Name = "paymentSystem", EmitDefaultValue = false)]
        public int? PaymentSystem;

        [DataMember(Name = "rrn", EmitDefaultValue = false)]
        public string RequestRRN;

        [DataMember(Name = "terminalId", EmitDefaultValue = false)]
        public string TerminalId;

        /// <summary>
        /// Written even when null, unlike the optional rrn and terminalId above.
        /// </summary>
        [DataMember(Name = "partnerTin", EmitDefaultValue = true)]
        public string PartnerTin;
    }
}
