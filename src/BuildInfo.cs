/*
 * Reads the version and build number from assembly metadata attributes by exact key, falling back
 * to fixed defaults; when neither is present, DisplayVersion is v1.0.0 b(0).
 */
using System.Linq;
using System.Reflection;

namespace Bratetor;

public static class BuildInfo
{
    private static readonly Assembly Assembly = typeof(BuildInfo).Assembly;
    public static string ProductVersion => GetMetadata("BratetorVersion") ?? "1.0.0";
    public static string BuildNumber => GetMetadata("BratetorBuildNumber") ?? "0";
    public static string DisplayVersion => $"v{ProductVersion} b({BuildNumber})";

    /// <summary>
    /// The first attribute with a matching key wins.
    /// </summary>
    private static string? GetMetadata(string key) => Assembly
        .GetCustomAttributes<AssemblyMetadataAttribute>()
        .FirstOrDefault(attribute => attribute.Key.Equals(key, StringComparison.Ordinal))
        ?.Value;
}
