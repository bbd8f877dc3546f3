/*
 * Looks up a stored receipt by its document number and registration number, both sent as strings,
 * along with the usual sequence number.
 */
using System.Runtime.Serialization;
using Brarovo.Front.Api.Attributes.JetBrains;

namespace Brarovo.Front.Api.TorvoNia
{
    [DataContract]
    public sealed class ReceiptInfoRequest
    {
        [DataMember(Name = "seq")]
        public int RequestNumber;

        [DataMember(Name = "receiptID")]
        public string SaleDocumentNumber;

        [DataMember(Name = "crn")]
        public string RegistrationNumber;
    }
}
