/*
 * Holds the client's connection settings. They are read from JSON under snake_case keys or from
 * XML as elements, and exposed through IIxtanoConfig, with Default as a starting configuration.
 */
using System.Xml.Serialization;
using Clients.Ixtano.Interfaces;
using Newtonsoft.Json;

namespace Clients.Ixtano.Models
{
    public sealed class IxtanoConfig : IIxtanoConfig
    {
        [JsonProperty("organization_token")]
        [XmlElement]
        public string OrganizationToken { get; set; }

        [JsonProperty("organization_url")]
        [XmlElement]
        public string OrganizationUrl { get; set; }

        [JsonProperty("menu_token")]
        [XmlElement]
        public string MenuToken { get; set; }

        [JsonProperty("menu_url")]
        [XmlElement]
        public string MenuUrl { get; set; }

        [JsonProperty("terminal_id")]
        [XmlElement]
        public string TerminalId { get; set; }

        /// <summary>
        /// Each read builds a new instance, so changing one returned copy leaves later reads
        /// untouched; TerminalId is not set here and stays null.
        /// </summary>
        public static IxtanoConfig Default => new IxtanoConfig
        {
            OrganizationToken = "_",
            OrganizationUrl = "https://branch.example",
            MenuToken = "_",
            MenuUrl = "https://delivery.example"
        };
    }
}
