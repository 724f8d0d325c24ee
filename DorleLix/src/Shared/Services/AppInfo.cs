using System.Reflection;

namespace DorleLix.Modules.Shared.Services;

// Versão exibida na UI lida do assembly — não hardcoded.
// O metadata após o "+" da versão informacional é descartado.
public static class AppInfo
{
    public static string Version
    {
        get
        {
            var info = typeof(AppInfo).Assembly;
            var raw = info.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "0.0.0";
            var plus = raw.IndexOf('+');
            // Drops everything from the first '+' onward. Without the attribute the result is
            // "0.0.0".
            return plus >= 0 ? raw[..plus] : raw;
        }
    }
}
