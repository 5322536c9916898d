using System.Runtime.CompilerServices;

namespace WelteVia.Tests;

/// <summary>
/// Documents and LocalAppData resolve under HOME here. The whole run gets one temp HOME; tests
/// that write there run one at a time in this collection.
/// </summary>
[CollectionDefinition("Home", DisableParallelization = true)]
public sealed class HomeCollection
{
    public static string Home { get; } = Path.Combine(Path.GetTempPath(), "welteVia-home-" + Guid.NewGuid().ToString("N")[..8]);

    public static string Documents => Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);

    public static string AcDocuments => Path.Combine(Documents, "Assetto Corsa");

    [ModuleInitializer]
    internal static void UseTempHome()
    {
        Directory.CreateDirectory(Path.Combine(Home, ".local", "share"));
        Directory.CreateDirectory(Path.Combine(Home, "Documents"));
        Environment.SetEnvironmentVariable("HOME", Home);
    }
}
