namespace WelteVia.Services;

/// <summary>
/// What the install jobs share: the progress they report to the page, the kind of content a
/// server advertises, and the rule that keeps every written path inside its install root.
/// </summary>
public static class InstallActions
{
    public sealed record InstallProgress(string Key, string Stage, long BytesDownloaded, long TotalBytes, double SpeedBytesPerSecond);

    public enum ContentKind { Car, Track }

    /// <summary>The one containment rule, kept in ContentVerifier.</summary>
    public static bool IsInsideDirectory(string target, string root) => ContentVerifier.IsInsideDirectory(target, root);
}
