/*
 * Models named string settings returned inside a data, status and success envelope. Values stay
 * strings, so any parsing happens wherever they are read.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Clients.Ixtano.Models
{
    public class Setting
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("value")]
        public string Value { get; set; }
    }

    public class SettingData
    {
        [JsonProperty("data")]
        public List<Setting> Settings { get; set; }

        [JsonProperty("status")]
        public int Status { get; set; }

        [JsonProperty("success")]
        public bool Success { get; set; }
    }
}
