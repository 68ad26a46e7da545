/*
 * Request body for findNamespacesStartingWith; Name travels under the JSON key "name" and may be
 * null.
 */
using System.Runtime.Serialization;

namespace Uno.LSP.Roslyn.Messages
{ 
    [DataContract]
    public class FindNamespacesStartingWithParams
    {
        [DataMember(Name = "name")]
        public string? Name { get; set; }
    }
}
