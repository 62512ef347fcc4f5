/*
 * Defines the JSON messages exchanged over the WebSocket connection. Every frame is a WsMessage
 * whose event name is read into EventType and whose data stays untyped. A reader therefore picks
 * WsConnectData, WsErrorData, WsSubscribeData or WsOrganizationData by the event and converts data
 * itself. Request pairs a socket id with a channel name, and Response wraps a success flag with a
 * single string value.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Clients.Ixtano.Models.WebSocket
{
    public class Data
    {
        [JsonProperty("value")]
        public string Value { get; set; }
    }

    public class Request
    {
        [JsonProperty("socketId")]
        public string SocketId { get; set; }

        [JsonProperty("channelName")]
        public string ChanelName { get; set; }
    }

    public class Response
    {
        [JsonProperty("success")]
        public bool Success { get; set; }

        [JsonProperty("data")]
        public Data Data { get; set; }
    }

    public class WsConnectData
    {
        [JsonProperty("socket_id")]
        public string SocketId { get; set; }

        /// <summary>
        /// Null when the server sends no activity_timeout.
        /// </summary>
        [JsonProperty("activity_timeout")]
        public int? Timeout { get; set; }
    }

    public class WsErrorData
    {
        [JsonProperty("message")]
        public string Message { get; set; }

        [JsonProperty("code")]
        public int Code { get; set; }
    }

    public class WsMessage
    {
        /// <summary>
        /// The event is written and read by name, and a name with no matching EventType member
        /// fails deserialization.
        /// </summary>
        [JsonProperty("event")]
        [JsonConverter(typeof(StringEnumConverter))]
        public EventType Event { get; set; }

        [JsonProperty("data")]
        public object Data { get; set; }

        [JsonProperty("channel")]
        public string Channel { get; set; }
    }

    public class WsOrganizationData
    {
        [JsonProperty("iikoId")]
        public Guid IikoId { get; set; }

        [JsonProperty("organizationFiscalTimes")]
        public Organization OrganizationFiscalTimes { get; set; }
    }

    public class WsSubscribeData
    {
        [JsonProperty("channel")]
        public string Channel { get; set; }

        [JsonProperty("auth")]
        public string Auth { get; set; }
    }
}
