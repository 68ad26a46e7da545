/*
 * Reply to findXBind, holding the matched symbols under the JSON key "symbols".
 */
using System.Runtime.Serialization;

namespace Uno.LSP.Roslyn.Messages
{ 
    [DataContract]
    public class FindXBindResult
    {
        [DataMember(Name = "symbols")]
        public RoslynSymbol[]? Symbols { get; set; }
    }
}
