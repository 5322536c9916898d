namespace WelteVia.Models;

/// <summary>One car slot of a server's details; Tier is stamped by ServerClient (0 = none).</summary>
public sealed class CarSlot
{
    public string? Model { get; set; }
    public string? Skin { get; set; }
    public string? DriverName { get; set; }
    public string? DriverTeam { get; set; }
    public bool IsConnected { get; set; }
    public bool IsRequestedGuid { get; set; }
    public bool IsEntryList { get; set; }
    public int Tier { get; set; }
}
