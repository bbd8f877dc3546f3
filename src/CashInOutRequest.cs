/*
 * Carries a cash deposit or withdrawal to the register as a numbered request with an amount, a
 * direction and a description.
 */
using System.Runtime.Serialization;
using Brarovo.Front.Api.Attributes.JetBrains;

namespace Brarovo.Front.Api.TorvoNia
{
    [DataContract]
    public sealed class CashInOutRequest
    {
        [DataMember(Name = "seq")]
        public int RequestNumber;

        [DataMember(Name = "amount")]
        public decimal Amount;

        /// <summary>
        /// Sent as a number, not as a boolean.
        /// </summary>
        [DataMember(Name = "isCashIn")]
        public int IsCashIn;

        [DataMember(Name = "description")]
        public string Description;
    }
}
