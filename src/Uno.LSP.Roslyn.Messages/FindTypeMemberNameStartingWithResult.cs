/*
 * Reply to findTypeMemberNameStartingWith; the nullable Symbols array is sent under the JSON key
 * "symbols".
 */
using System.Runtime.Serialization;

namespace Uno.LSP.Roslyn.Messages
{ 
    [DataContract]
    public class FindTypeMemberNameStartingWithResult
    {
        [DataMember(Name = "symbols")]
        public RoslynSymbol[]? Symbols { get; set; }
    }
}
