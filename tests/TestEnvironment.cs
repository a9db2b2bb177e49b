using System.Runtime.CompilerServices;
using Launcher.util;

namespace Launcher.Tests;

/// <summary>
/// Points the launcher's data folder at a temporary folder before any test touches it.
/// </summary>
internal static class TestEnvironment
{
    public static readonly string DataDirectory = Path.Combine(Path.GetTempPath(), "launcher-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(DataDirectory);
        Environment.SetEnvironmentVariable(LauncherConstants.ENV_DATA_DIRECTORY, DataDirectory);
    }
}
