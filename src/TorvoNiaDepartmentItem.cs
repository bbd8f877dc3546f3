/*
 * One department from the status reply: its id, its name and its tax type as an integer.
 */
using System.Runtime.Serialization;

namespace Brarovo.Front.Api.TorvoNia
{
    [DataContract]
    public sealed class TorvoNiaDepartmentItem
    {
        [DataMember(Name = "id")]
        public int Id;

        [DataMember(Name = "name")]
        public string Name;

        [DataMember(Name = "type")]
        public int TaxType;
    }
}
