using System.Runtime.Serialization;

namespace Uno.LSP.Roslyn.Messages
{
    /// <summary>
    /// Request for the members of a type whose names start with the given text.
    /// </summary>
    [DataContract]
    public class FindTypeMemberNameStartingWithParams
    {
        [DataMember(Name = "xmlns")]
        public string? XmlNs { get; set; }

        [DataMember(Name = "typeName")]
        public string? TypeName { get; set; }

        [DataMember(Name = "propertyName")]
        public string? PropertyName { get; set; }
    }
}
