/*
 * Holds one server record read from or written as JSON through System.Text.Json, with each
 * attribute mapping a short key to a property; when a key is absent, strings and lists keep their
 * empty defaults and numbers and flags stay zero or false.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace WelteVia.Models
{
    public sealed class ServerInfo
    {
        [JsonPropertyName("port")] public int Port { get; set; }
        [JsonPropertyName("tport")] public int TcpPort { get; set; }
        /// <summary>
        /// The JSON key "cport" fills HttpPort, so renaming the property does not change the wire
        /// format.
        /// </summary>
        [JsonPropertyName("cport")] public int HttpPort { get; set; }

        [JsonPropertyName("name")] public string Name { get; set; } = "";
        [JsonPropertyName("ip")] public string Ip { get; set; } = "";
        [JsonPropertyName("track")] public string Track { get; set; } = "";
        /// <summary>
        /// An explicit JSON null replaces this empty list with null.
        /// </summary>
        [JsonPropertyName("cars")] public List<string> Cars { get; set; } = new();
        [JsonPropertyName("clients")] public int Clients { get; set; }
        [JsonPropertyName("maxclients")] public int MaxClients { get; set; }
        [JsonPropertyName("timeofday")] public int TimeOfDay { get; set; }
        [JsonPropertyName("session")] public int Session { get; set; }
        [JsonPropertyName("timeleft")] public int TimeLeft { get; set; }
        [JsonPropertyName("sessiontypes")] public List<int> SessionTypes { get; set; } = new();
        /// <summary>
        /// Nothing here keeps Durations and SessionTypes the same length.
        /// </summary>
        [JsonPropertyName("durations")] public List<int> Durations { get; set; } = new();
        [JsonPropertyName("pass")] public bool Password { get; set; }
        [JsonPropertyName("pickup")] public bool Pickup { get; set; }
        [JsonPropertyName("timed")] public bool Timed { get; set; }
        [JsonPropertyName("pit")] public bool Pit { get; set; }
        [JsonPropertyName("inverted")] public int Inverted { get; set; }
        [JsonPropertyName("country")] public List<string> Country { get; set; } = new();
        /// <summary>
        /// This is the only property left null when its key is missing.
        /// </summary>
        [JsonPropertyName("poweredBy")] public string? PoweredBy { get; set; }
    }
}
