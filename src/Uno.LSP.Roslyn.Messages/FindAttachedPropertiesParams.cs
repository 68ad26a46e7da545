using System.Runtime.Serialization;

namespace Uno.LSP.Roslyn.Messages
{ 
    /// <summary>
    /// Request for attached properties; both fields travel under the lower-case JSON names given in
    /// the attributes.
    /// </summary>
    [DataContract]
    public class FindAttachedPropertiesParams
    {
        /// <summary>
        /// Name of the XML namespace to match
        /// </summary>
        [DataMember(Name = "xmlns")]
        public string? XmlNs { get; set; }

        /// <summary>
        /// Name of the parent type hosting the attached property to match
        /// </summary>
        [DataMember(Name = "typeName")]
        public string? TypeName { get; set; }
    }
}
