using System.Reflection;

namespace DiskAnalyzer.Infrastructure;

/// <summary>The program's version, as About, the reports and the update check give it.</summary>
public static class AppVersion
{
    /// <summary>
    /// The running program's informational version, without the source revision the build may
    /// append after a '+': "1.0.0", not "1.0.0+4f2a…".
    /// </summary>
    public static string Current { get; } = Of(Assembly.GetEntryAssembly() ?? typeof(AppVersion).Assembly);

    static string Of(Assembly assembly)
    {
        var version = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                      ?? assembly.GetName().Version?.ToString(3) ?? "0.0.0";
        var plus = version.IndexOf('+');
        return plus >= 0 ? version[..plus] : version;
    }
}
