using System;
using System.Collections.Generic;

namespace DorleLix.Modules.Shared.Utils;

/// <summary>
/// Whether any module has a machine job running, paused or marking. Sign-in prompts and updates
/// wait while it is busy.
/// </summary>
public static class MachineActivity
{
    private static readonly HashSet<string> BusySources = new();
    private static readonly object Gate = new();

    /// <summary>
    /// Raised with the new value only when the overall state changes, on the reporter's thread.
    /// </summary>
    public static event Action<bool>? BusyChanged;

    public static bool IsBusy
    {
        get { lock (Gate) return BusySources.Count > 0; }
    }

    /// <summary>
    /// Each source ("cartesiano", "galvo") reports its own state; the whole is busy while any
    /// source is.
    /// </summary>
    public static void Report(string source, bool busy)
    {
        bool before, after;
        lock (Gate)
        {
            before = BusySources.Count > 0;
            if (busy) BusySources.Add(source);
            else BusySources.Remove(source);
            after = BusySources.Count > 0;
        }

        if (before != after)
            BusyChanged?.Invoke(after);
    }
}
