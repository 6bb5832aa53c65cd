using System.Reflection;

namespace RenviNex;

public static class AppConstants
{
    /// <summary>The assembly version, three parts, e.g. "1.6.0".</summary>
    public static string Version { get; } = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";

    public static string UserAgent { get; } = $"RenviNex/{Version}";
}
