/*
 * Reply to findNamespacesStartingWith; Symbols starts as an empty array, so an unset result
 * serializes as an empty list.
 */
using System;
using System.Runtime.Serialization;

namespace Uno.LSP.Roslyn.Messages
{ 
    [DataContract]
    public class FindNamespacesStartingWithResult
    {
        [DataMember(Name = "symbols")]
        public RoslynSymbol[] Symbols { get; set; } = Array.Empty<RoslynSymbol>();
    }
}
