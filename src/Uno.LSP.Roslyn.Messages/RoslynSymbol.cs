using System.Runtime.Serialization;

namespace Uno.LSP.Roslyn.Messages
{
    /// <summary>
    /// A symbol found by the helper; SymbolType is the Roslyn kind name, such as "Property".
    /// </summary>
    [DataContract]
    public class RoslynSymbol
    {
        [DataMember(Name = "name")]
        public string? Name { get; set; }

        [DataMember(Name = "namespace")]
        public string? Namespace { get; set; }

        [DataMember(Name = "symbolType")]
        public string? SymbolType { get; set; }
    }
}
