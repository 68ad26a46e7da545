using System.Runtime.Serialization;

namespace Uno.LSP.Roslyn.Messages
{
    /// <summary>
    /// Result is true once the project is loaded; Exception holds the failure's text otherwise.
    /// </summary>
    [DataContract]
    public class InitializeReturn
    {
        [DataMember(Name = "result")]
        public bool Result { get; set; }

        [DataMember(Name = "exception")]
        public string? Exception { get; set; }
    }
}
