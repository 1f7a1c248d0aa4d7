using System.Runtime.CompilerServices;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace App.Tests;

/// <summary>Points HOME and XDG_CONFIG_HOME at a temp folder before any test runs, so no real user file is touched.</summary>
internal static class TestEnvironment
{
    public static readonly string Home = Path.Combine(Path.GetTempPath(), "app-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(Home);
        Environment.SetEnvironmentVariable("HOME", Home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, ".config"));
    }

    /// <summary>
    /// App.exe in the program's own output folder, which holds the win32 stand-ins beside it:
    /// tests/App.Tests/bin/&lt;config&gt;/net48 → src/bin/&lt;config&gt;/net48.
    /// </summary>
    public static string ProgramExe
    {
        get
        {
            var testOut = Path.GetDirectoryName(new Uri(typeof(TestEnvironment).Assembly.CodeBase).LocalPath)!;
            return Path.GetFullPath(Path.Combine(testOut, "..", "..", "..", "..", "..", "src", "bin", Path.GetFileName(Path.GetDirectoryName(testOut))!, "net48", "App.exe"));
        }
    }

    /// <summary>A new empty folder under the temp HOME.</summary>
    public static string NewFolder()
    {
        var dir = Path.Combine(Home, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }
}
