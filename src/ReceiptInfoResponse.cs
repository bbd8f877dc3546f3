/*
 * Describes one receipt as the register reports it: header fields such as cashier, time, payment
 * sums and operation type, the e-marks, the refund references, and one SaleReceiptInfo per line
 * under "totals". Almost every value arrives as a string, so callers must parse sums and
 * quantities themselves.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Brarovo.Front.Api.Attributes.JetBrains;

namespace Brarovo.Front.Api.TorvoNia
{
    [DataContract]
    public sealed class ReceiptInfoResponse : TorvoNiaResponsePacket
    {
        /// <summary>
        /// Read from "rseq", while requests write their number under "seq".
        /// </summary>
        [DataMember(Name = "rseq")]
        public int RequestNumber;

        [DataMember(Name = "cid")]
        public string CashierId;

        /// <summary>
        /// Kept as text here, whereas cheque responses read "time" as a long.
        /// </summary>
        [DataMember(Name = "time")]
        public string DateTime;

        [DataMember(Name = "ta")]
        public string Ta;

        /// <summary>
        /// Payment sums are strings, not decimals, so they keep whatever text format the register
        /// sends.
        /// </summary>
        [DataMember(Name = "cash")]
        public string CashSum;

        [DataMember(Name = "card")]
        public string CardSum;

        [DataMember(Name = "ppa")]
        public string Ppa;

        [DataMember(Name = "ppu")]
        public string Ppu;

        [DataMember(Name = "type")]
        public string OperationType;

        [DataMember(Name = "saleType")]
        public string SaleType;

        [DataMember(Name = "subType")]
        public string SubType;

        [DataMember(Name = "did")]
        public string Did;

        [DataMember(Name = "pTin")]
        public string PTin;

        [DataMember(Name = "eMarks")]
        public List<string> EMarks;

        [DataMember(Name = "ref")]
        public string RefundDocumentNumber;

        [DataMember(Name = "refcrn")]
        public string RefundRegistrationNumber;

        [DataMember(Name = "totals")]
        public SaleReceiptInfo[] SaleItems;

        [DataMember(Name = "rrn")]
        public string InfoRRN;

        [DataMember(Name = "terminalId")]
        public string TerminalId;

        /// <summary>
        /// EmitDefaultValue = true is the serializer's default behaviour, so a null Lot is still
        /// written when this type is serialized.
        /// </summary>
        [DataMember(Name = "lot", EmitDefaultValue = true)]
        public string Lot;
        
    }

    /// <summary>
    /// One receipt line with department, tax values, sums with and without VAT, item code and name,
    /// quantity, price, unit, discounts and item id.
    /// </summary>
    [DataContract]
    public sealed class SaleReceiptInfo
    {
        [DataMember(Name = "did")]
        public string DepartmentId;

        [DataMember(Name = "dt")]
        public string VatValue;

        [DataMember(Name = "dtm")]
        public string TaxationType;

        [DataMember(Name = "t")]
        public string SumWithoudVat;

        [DataMember(Name = "tt")]
        public string SumWithVat;

        [DataMember(Name = "gc")]
        public string ItemCode;

        [DataMember(Name = "gn")]
        public string ItemName;

        [DataMember(Name = "qty")]
        public string Quantity;

        [DataMember(Name = "p")]
        public string Price;

        [DataMember(Name = "adg")]
        public string AdgCode;

        [DataMember(Name = "mu")]
        public string Unit;

        [DataMember(Name = "dsc")]
        public string Discount;

        [DataMember(Name = "adsc")]
        public string AdjustedDiscount;

        [DataMember(Name = "dsct")]
        public string DiscountType;

        /// <summary>
        /// Uses the same "rpid" key as TorvoNiaReturnItems, which holds it as a long instead.
        /// </summary>
        [DataMember(Name = "rpid")]
        public string ItemId;
    }
}
