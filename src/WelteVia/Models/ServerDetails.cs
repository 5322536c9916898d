using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace WelteVia.Models;

/// <summary>
/// A server's details payload (/api/details or the legacy JSON endpoint). ServerClient binds it
/// case-insensitively, so the property names are the wire keys; the two whose names differ carry
/// the key, as ServerInfo's do.
/// </summary>
public sealed class ServerDetails
{
    public List<CarSlot> Cars { get; set; } = new();
    public List<string> Features { get; set; } = new();
    public string? Name { get; set; }
    public string? Track { get; set; }
    public int MaxClients { get; set; }
    [JsonPropertyName("session")] public int CurrentSessionIndex { get; set; }
    public List<int>? SessionTypes { get; set; }
    public List<int>? Durations { get; set; }
    [JsonPropertyName("pass")] public bool Password { get; set; }
    public bool Timed { get; set; }
    public bool Pit { get; set; }
    public int Inverted { get; set; }
    public long Until { get; set; }
}
