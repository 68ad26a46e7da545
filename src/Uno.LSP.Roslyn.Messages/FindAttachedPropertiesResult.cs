/*
 * Reply to findAttachedProperties: the matching symbols, serialized under the JSON key "symbols".
 */
using System.Runtime.Serialization;

namespace Uno.LSP.Roslyn.Messages
{ 
    [DataContract]
    public class FindAttachedPropertiesResult
    {
        [DataMember(Name = "symbols")]
        public RoslynSymbol[]? Symbols { get; set; }
    }
}
