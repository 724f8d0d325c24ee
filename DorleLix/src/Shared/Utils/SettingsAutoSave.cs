using System;
using System.Threading;

namespace DorleLix.Modules.Shared.Utils;

/// <summary>
/// Agenda um Save do settings.json com debounce (500ms) após mudanças discretas de estado.
/// Garante persistência sem apostar no handler OnClosing da MainWindow.
/// O timer roda na thread do pool; o Save é despachado pro UI thread (a coleção UserSettings
/// é tocada pela UI).
/// </summary>
public static class SettingsAutoSave
{
    public static readonly TimeSpan Delay = TimeSpan.FromMilliseconds(500);

    private static readonly object Sync = new object();
    private static Timer? _timer;
    private static bool _pending;

    /// <summary>
    /// Override do save, usado apenas pelos testes para capturar a persistência
    /// sem tocar o settings.json real. Produção deixa null.
    /// </summary>
    internal static Action? SaveOverride { get; set; }

    /// <summary>True se existe um save agendado aguardando flush.</summary>
    public static bool HasPendingSave
    {
        get { lock (Sync) { return _pending; } }
    }

    /// <summary>Agenda save em 500ms. Cada nova chamada adia o timer.</summary>
    public static void Request()
    {
        lock (Sync)
        {
            _pending = true;
            // The timer is created once and reused. Its callback runs on a pool thread, so Flush
            // is posted to the UI thread when an Avalonia application exists, and runs inline
            // otherwise.
            _timer ??= new Timer(_ =>
            {
                if (Avalonia.Application.Current != null)
                {
                    Avalonia.Threading.Dispatcher.UIThread.Post(Flush);
                }
                else
                {
                    Flush();
                }
            });
            // Re-arming the one-shot due time restarts the 500 ms window. A burst of calls
            // therefore yields one save, 500 ms after the last call.
            _timer.Change(Delay, Timeout.InfiniteTimeSpan);
        }
    }

    /// <summary>Grava imediatamente se há save pendente. Usado no exit e por testes.</summary>
    public static void Flush()
    {
        lock (Sync)
        {
            if (!_pending) return;
            // The flag is cleared and the timer stopped under the lock. The write itself happens
            // outside the lock so a slow disk doesn't block Request callers.
            _pending = false;
            _timer?.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        }

        if (SaveOverride != null)
        {
            SaveOverride();
            return;
        }

        SettingsManager.Instance.Save(Globals.UserSettings);
    }
}
