/*
 * Holds a schedule as one list of strings per weekday, plus an untyped exceptions value. Keys are
 * matched by name, so the order in which the days are declared does not matter; a missing day
 * leaves its list null.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Clients.Ixtano.Models
{
    public class TimeInterval
    {
        [JsonProperty("monday")]
        public List<string> Monday { get; set; }

        [JsonProperty("thursday")]
        public List<string> Thursday { get; set; }

        [JsonProperty("saturday")]
        public List<string> Saturday { get; set; }

        [JsonProperty("wednesday")]
        public List<string> Wednesday { get; set; }

        [JsonProperty("friday")]
        public List<string> Friday { get; set; }

        [JsonProperty("sunday")]
        public List<string> Sunday { get; set; }

        [JsonProperty("tuesday")]
        public List<string> Tuesday { get; set; }

        [JsonProperty("exceptions")]
        public object Exceptions { get; set; }
    }
}
