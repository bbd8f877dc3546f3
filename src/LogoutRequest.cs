/*
 * Logout request that carries only its sequence number under the "seq" key.
 */
using System.Runtime.Serialization;
using Brarovo.Front.Api.Attributes.JetBrains;

namespace Brarovo.Front.Api.TorvoNia
{
    [DataContract]
    public sealed class LogoutRequest
    {
        [DataMember(Name = "seq")]
        public int RequestNumber;
    }
}
