/*
 * Request for findTypeMemberValues, naming a property by XML namespace, owning type and property
 * name, plus a document class name; each field is nullable and maps to a camelCase JSON key.
 */
using System.Runtime.Serialization;

namespace Uno.LSP.Roslyn.Messages
{ 
    [DataContract]
    public class FindTypeMemberValuesParams
    {
        [DataMember(Name = "xmlns")]
        public string? XmlNs { get; set; }

        [DataMember(Name = "typeName")]
        public string? TypeName { get; set; }

        [DataMember(Name = "propertyName")]
        public string? PropertyName { get; set; }

        [DataMember(Name = "documentClassName")]
        public string? DocumentClassName { get; set; }
    }
}
