/*
 * Reply to an e-mark validation request, with no fields of its own.
 */
using System.Runtime.Serialization;

namespace Brarovo.Front.Api.TorvoNia {
	[DataContract]
	public sealed class ValidateEmarkResponse : TorvoNiaResponsePacket
	{

	}
}
