/*
 * Describes a refund of an earlier receipt: which receipt and register it refers to, how much goes
 * back by cash, card or prepayment, and optionally which items and quantities are returned.
 */
using System.Runtime.Serialization;
using Brarovo.Front.Api.Attributes.JetBrains;
using System.Collections.Generic;

namespace Brarovo.Front.Api.TorvoNia
{
    /// <summary>
    /// One returned position, chosen by its "rpid" value, with the quantity to return.
    /// </summary>
    [DataContract]
    public sealed class TorvoNiaReturnItems
    {
        [DataMember(Name = "rpid")]
        public long Rpid;

        [DataMember(Name = "quantity")]
        public decimal Quantity;
    }

    [DataContract]
    public sealed class RefundRequest 
    {
        [DataMember(Name = "seq")]
        public int RequestNumber;

        [DataMember(Name = "crn")]
        public string RegistrationNumber;
        
        /// <summary>
        /// Sent as an int under "returnTicketId", while ReceiptInfoRequest sends its document
        /// number as a string.
        /// </summary>
        [DataMember(Name = "returnTicketId")]
        public int SaleDocumentNumber;

        /// <summary>
        /// Amounts are sent as strings and, like every field below, are left out entirely while
        /// null.
        /// </summary>
        [DataMember(Name = "cashAmountForReturn", EmitDefaultValue = false)]
        public string CashAmountForReturn;

        [DataMember(Name = "cardAmountForReturn", EmitDefaultValue = false)]
        public string CardAmountForReturn;

        [DataMember(Name = "prePaymentAmountForReturn", EmitDefaultValue = false)]
        public string PrePaymentAmountForReturn;

        [DataMember(Name = "rrn", EmitDefaultValue = false)]
        public string RefundRRN;

        [DataMember(Name = "terminalId", EmitDefaultValue = false)]
        public string TerminalId;

        [DataMember(Name = "eMarks", EmitDefaultValue = false)]
        public List<string> EMarks;

        [DataMember(Name = "returnItemList", EmitDefaultValue = false)]
        public TorvoNiaReturnItems[] ReturnItemList;
    }
}
