/*
 * Reply to findTypeMemberValues: the candidate symbols plus IsEvent, a flag that stays false
 * unless the server sets it.
 */
using System.Runtime.Serialization;

namespace Uno.LSP.Roslyn.Messages
{ 
    [DataContract]
    public class FindTypeMemberValuesResult
    {
        [DataMember(Name = "isEvent")]
        public bool IsEvent { get; set; }

        [DataMember(Name = "symbols")]
        public RoslynSymbol[]? Symbols { get; set; }
    }
}
