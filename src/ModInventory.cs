using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;

namespace WelteVia.Services;

/// <summary>
/// Reports what is installed in the game (ModRegistry.ListAll: kind, name, managed; never a path),
/// but only when it differs from the last inventory sent in this run.
/// </summary>
public static class ModInventory
{
    private static readonly object Gate = new();
    private static string? _lastSent;

    public static void ReportIfChanged()
    {
        try
        {
            // Sorted, so the fingerprint does not move when only install order changes.
            var items = ModRegistry.ListAll()
                .Select(m => new { kind = m.Kind, name = m.Name, managed = m.Managed })
                .OrderBy(m => m.kind, StringComparer.Ordinal).ThenBy(m => m.name, StringComparer.Ordinal).ThenBy(m => m.managed)
                .ToList();
            var fingerprint = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
                string.Join("\n", items.Select(i => $"{i.kind}|{i.name}|{i.managed}"))))).Substring(0, 16).ToLowerInvariant();
            // Both callers run on pool threads; the gate lets only one of two equal inventories through.
            lock (Gate)
            {
                if (fingerprint == _lastSent) return;
                // Emit drops the event while no one is signed in; only a queued inventory counts as sent.
                if (AppTelemetry.Emit("mod_inventory", 1, new { fingerprint, count = items.Count, items }))
                    _lastSent = fingerprint;
            }
        }
        catch (Exception ex) { Trace.WriteLine("[mods] inventory failed: " + ex.Message); }
    }
}
