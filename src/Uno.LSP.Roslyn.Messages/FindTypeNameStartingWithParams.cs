using System.Runtime.Serialization;

namespace Uno.LSP.Roslyn.Messages
{
    /// <summary>
    /// Request for the types of an XML namespace whose names start with the given text.
    /// </summary>
    [DataContract]
    public class FindTypeNameStartingWithParams
    {
        [DataMember(Name = "xmlns")]
        public string? XmlNs { get; set; }

        [DataMember(Name = "name")]
        public string? Name { get; set; }
    }
}
