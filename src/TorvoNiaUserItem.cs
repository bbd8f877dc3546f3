/*
 * One user from the status reply: the id, the name and the department ids the user is tied to, as
 * plain integers.
 */
using System.Runtime.Serialization;
using Brarovo.Front.Api.Attributes.JetBrains;

namespace Brarovo.Front.Api.TorvoNia
{
    [DataContract]
    public sealed class TorvoNiaUserItem
    {
        [DataMember(Name = "id")]
        public int Id;
        
        [DataMember(Name = "name")]
        public string Name;

        [DataMember(Name = "deps")]
        public int[] DepartmentIds;
    }
}
