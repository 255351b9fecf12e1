using System.Runtime.CompilerServices;

namespace Bratetor.Tests;

/// <summary>
/// Points Documents and LocalApplicationData at a temporary home before any app code reads them,
/// so no test writes into the real folders.
/// </summary>
internal static class TestEnvironment
{
    public static string Home { get; } = Path.Combine(Path.GetTempPath(), "bratetor-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void UseTemporaryHome()
    {
        // .NET returns an empty path for a special folder that does not exist, so both are made.
        Directory.CreateDirectory(Path.Combine(Home, "Documents"));
        Directory.CreateDirectory(Path.Combine(Home, "data"));
        Environment.SetEnvironmentVariable("HOME", Home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Home, "data"));
    }

    public static string NewFolder()
    {
        var folder = Path.Combine(Home, "work", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    public static string NewFile(string folder, string name, string content = "x")
    {
        var path = Path.Combine(folder, name);
        File.WriteAllText(path, content);
        return path;
    }
}
