using System.Reflection;

namespace SolbeZa.Core.Util;

public static class AppVersionInfo
{
    /// <summary>The program's assembly version, e.g. "1.0.0".</summary>
    public static string Current { get; } =
        (Assembly.GetEntryAssembly() ?? typeof(AppVersionInfo).Assembly).GetName().Version?.ToString(3) ?? "1.0.0";
}
