/*
 * Status reply listing the register's users under "c" and its departments under "d".
 */
using System.Runtime.Serialization;

namespace Brarovo.Front.Api.TorvoNia
{
    [DataContract]
    public sealed class TorvoNiaStatusResponse: TorvoNiaResponsePacket
    {
        [DataMember(Name = "c")]
        public TorvoNiaUserItem[] Users;

        [DataMember(Name = "d")]
        public TorvoNiaDepartmentItem[] Departments;
    }
}
