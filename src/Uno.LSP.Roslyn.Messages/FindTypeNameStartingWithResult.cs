/*
 * Reply to findTypeNameStartingWith; Symbols is nullable and serialized under the JSON key
 * "symbols".
 */
using System.Runtime.Serialization;

namespace Uno.LSP.Roslyn.Messages
{ 
    [DataContract]
    public class FindTypeNameStartingWithResult
    {
        [DataMember(Name = "symbols")]
        public RoslynSymbol[]? Symbols { get; set; }
    }
}
