using System.Runtime.CompilerServices;

namespace ObroBex.Tests;

/// <summary>
/// Points ApplicationData (XDG_CONFIG_HOME here) at a new temporary folder before any test runs,
/// so no test reads or writes the user's saved files.
/// </summary>
internal static class TestEnvironment
{
    [ModuleInitializer]
    internal static void Initialize()
    {
        var folder = Path.Combine(Path.GetTempPath(), $"obrobex_tests_{Guid.NewGuid():N}");
        Directory.CreateDirectory(folder);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder);
    }
}
