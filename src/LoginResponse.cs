/*
 * Login reply that adds the session key the register returns under "key".
 */
using System.Runtime.Serialization;

namespace Brarovo.Front.Api.TorvoNia
{
    [DataContract]
    public sealed class LoginResponse: TorvoNiaResponsePacket
    {
        [DataMember(Name = "key")]
        public string SessionKey;
    }
}
