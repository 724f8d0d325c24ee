using System.Diagnostics;

namespace DorleLix.Modules.Shared.Utils;

/// <summary>
/// Diagnostic trace of machine traffic and background work, written to the debug output.
/// </summary>
public static class DebugLog
{
    public static void WriteLine(object? message) => Debug.WriteLine(message);

    // A lone string (a received reply may hold braces) is written as is, never taken as a format.
    public static void WriteLine(string? message) => Debug.WriteLine(message);

    public static void WriteLine(string format, params object?[] args) => Debug.WriteLine(format, args);
}
