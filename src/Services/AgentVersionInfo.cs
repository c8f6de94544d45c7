/*
 * Exposes build facts read once from the executing assembly's attributes: a display version, a
 * release channel, a beta flag and a build number, each with a fallback when its attribute is
 * missing.
 */
using System.Linq;
using System.Reflection;

namespace ProjectFlow.Agent.Services;

public static class AgentVersionInfo
{
    public static string DisplayVersion { get; } = ResolveDisplayVersion();
    /// <summary>
    /// Missing or empty ReleaseChannel metadata gives dev, and a missing or non-numeric BuildNumber
    /// gives 0; IsBeta compares the channel ignoring case.
    /// </summary>
    public static string Channel { get; } = ReadMetadata("ReleaseChannel") is { Length: > 0 } c ? c : "dev";
    public static bool IsBeta => string.Equals(Channel, "beta", StringComparison.OrdinalIgnoreCase);
    public static int BuildNumber { get; } = int.TryParse(ReadMetadata("BuildNumber"), out var n) ? n : 0;

    private static string ResolveDisplayVersion()
    {
        var asm = Assembly.GetExecutingAssembly();
        var info = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (string.IsNullOrWhiteSpace(info))
        {
            return "0.0.0-dev";
        }

        // Strips build metadata after the plus sign, e.g. 1.4.2+abc123 becomes 1.4.2.
        var plusIndex = info.IndexOf('+');
        return plusIndex < 0 ? info : info[..plusIndex];
    }

    private static string? ReadMetadata(string key)
    {
        var asm = Assembly.GetExecutingAssembly();
        return asm.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(m => m.Key == key)?.Value;
    }
}
