/*
 * Base type of the reply classes; its version properties carry no DataMember, so the serializer
 * neither reads nor writes them.
 */
using System.Runtime.Serialization;

namespace Brarovo.Front.Api.TorvoNia
{
    [DataContract]
    public class TorvoNiaResponsePacket
    {
        public byte ProtocolVersionHi { get; set; }

        public byte ProtocolVersionLo { get; set; }

        public byte ProgramVersionHi { get; set; }

        public byte ProgramVersionLo { get; set; }

        public byte ProgramVersionBuild { get; set; }
    }
}
