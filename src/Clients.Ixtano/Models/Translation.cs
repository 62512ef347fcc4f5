/*
 * Carries a text under the ru and uz keys, plus a product wrapper whose title uses that pair while
 * its description stays untyped.
 */
using Newtonsoft.Json;

namespace Clients.Ixtano.Models
{
    public sealed class Translation
    {
        [JsonProperty("ru")]
        public string Ru { get; set; }

        [JsonProperty("uz")]
        public string Uz { get; set; }
    }

    internal class TranslationProduct
    {
        [JsonProperty("title")]
        public Translation Title { get; set; }

        [JsonProperty("desc")]
        public object Desc { get; set; }
    }
}
