/*
 * Initialization request for the Roslyn server, holding project path, configuration, target
 * framework and platform as optional strings with PascalCase wire names.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;

namespace Uno.LSP.Roslyn.Messages
{
    [DataContract]
    public class InitializeParams
    {
        /// <summary>
        /// NullValueHandling.Ignore makes Json.NET omit a key whose value is null, so a client
        /// setting only ProjectPath sends one key instead of four.
        /// </summary>
        [DataMember(Name = "ProjectPath"), JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
		public string? ProjectPath { get; set; }

		[DataMember(Name = "Configuration"), JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
		public string? Configuration { get; set; }

		[DataMember(Name = "TargetFramework"), JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
		public string? TargetFramework { get; set; }

		[DataMember(Name = "Platform"), JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
		public string? Platform { get; set; }
    }
}
