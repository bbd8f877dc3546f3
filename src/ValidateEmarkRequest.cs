/*
 * Sends one e-mark string for validation along with the request sequence number.
 */
using System.Runtime.Serialization;

namespace Brarovo.Front.Api.TorvoNia {
	[DataContract]
	public sealed class ValidateEmarkRequest
	{
		[DataMember(Name = "seq")]
		public int RequestNumber;

		[DataMember(Name = "eMark")]
		public string Emark;
	}
}
