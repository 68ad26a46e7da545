/*
 * Request for findXBind, sent as DataContract JSON; every field is a nullable string.
 */
using System.Runtime.Serialization;

namespace Uno.LSP.Roslyn.Messages
{ 
    [DataContract]
    public class FindXBindParams
    {
        /// <summary>
        /// The C# names drop the "x" that the wire keys keep, so DataTypeNs is sent as
        /// "xDataTypeNs" and DataTypeName as "xDataTypeName".
        /// </summary>
        [DataMember(Name = "xDataTypeNs")]
        public string? DataTypeNs { get; set; }

        [DataMember(Name = "xDataTypeName")]
        public string? DataTypeName { get; set; }

        [DataMember(Name = "documentClassName")]
        public string? DocumentClassName { get; set; }

        [DataMember(Name = "xmlns")]
        public string? XmlNs { get; set; }

        [DataMember(Name = "typeName")]
        public string? TypeName { get; set; }

        [DataMember(Name = "propertyName")]
        public string? PropertyName { get; set; }
    }
}
