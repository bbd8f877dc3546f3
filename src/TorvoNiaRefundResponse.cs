/*
 * Refund reply made of the shared cheque fields plus the total sum under "total".
 */
using System.Runtime.Serialization;

namespace Brarovo.Front.Api.TorvoNia
{
    [DataContract]
    public sealed class TorvoNiaRefundResponse: TorvoNiaChequeResponse
    {
        [DataMember(Name = "total")]
        public decimal TotalSum;
    }
}
