/*
 * Logs a cashier in with the register password, the cashier id and a PIN; unlike most requests it
 * sends no "seq" number.
 */
using System.Runtime.Serialization;
using Brarovo.Front.Api.Attributes.JetBrains;

namespace Brarovo.Front.Api.TorvoNia
{
    [DataContract]
    public sealed class LoginRequest
    {
        [DataMember(Name = "password")]
        public string KkmPassword;
        
        [DataMember(Name = "cashier")]
        public int CashierId;

        [DataMember(Name = "pin")]
        public string Pin;
    }
}
