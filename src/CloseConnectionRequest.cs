/*
 * Asks the register to close its connection through a single string field.
 */
using System.Runtime.Serialization;
namespace Brarovo.Front.Api.TorvoNia {
	[DataContract]
    public sealed class CloseConnectionRequest {
		[DataMember(Name = "closetcp")]
        public string CloseTcp;
	}
}
