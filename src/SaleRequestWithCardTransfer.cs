/*
 * Sale request that adds a guest id under "GuestID" to the fields of TorvoNiaSaleRequest.
 */
using System.Runtime.Serialization;
using Brarovo.Front.Api.Attributes.JetBrains;

namespace Brarovo.Front.Api.TorvoNia
{
    [DataContract]
    public sealed class SaleRequestWithCardTransfer : TorvoNiaSaleRequest
    {
        [DataMember(Name = "GuestID")]
        public string GuestID;
    }
}
