using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;

namespace DorleLix.Modules.Shared.Components.Terminal;

/// <summary>Terminal ligado a um <see cref="TerminalLog"/>: scroll automático enquanto ativado, e um menu de contexto 'Copiar'/'Selecionar tudo'.</summary>
public partial class TerminalLogView : UserControl
{
    // ───── negócio ─────
    private TerminalLog? _log;

    public TerminalLogView()
    {
        InitializeComponent();

        DataContextChanged += (_, _) => Bind();
        AttachedToVisualTree += (_, _) => Bind();
        // Detaching drops the subscription so the log no longer calls into a view off screen;
        // reattaching subscribes again through Bind.
        DetachedFromVisualTree += (_, _) => Unbind();
        TerminalScrollViewer.ScrollChanged += OnScrollChanged;
        TerminalText.DragScrollRequested += OnDragScrollRequested;

        CopyMenuItem.Click += (_, _) => TerminalText.Copy();
        SelectAllMenuItem.Click += (_, _) => TerminalText.SelectAll();
    }

    // ───── bind ─────
    /// <summary>Re-bind a cada DataContextChanged e AttachedToVisualTree; desamarra a
    /// assinatura do log anterior antes de assinar o novo. Repassa o log para a textbox.</summary>
    private void Bind()
    {
        // Both DataContextChanged and AttachedToVisualTree call Bind, so unsubscribing first keeps
        // one handler per log; otherwise each revision would call LogChanged twice.
        Unbind();

        if (DataContext is not TerminalLog log)
        {
            // Without a TerminalLog the text view is cleared rather than left showing the previous
            // log.
            TerminalText.Log = null;
            return;
        }

        _log = log;
        log.PropertyChanged += OnLogPropertyChanged;
        TerminalText.Log = log;
        UpdateViewport();
        if (log.AutoScroll) TerminalScrollViewer.ScrollToEnd();
    }

    private void Unbind()
    {
        if (_log is not null) _log.PropertyChanged -= OnLogPropertyChanged;
        _log = null;
    }

    // ───── eventos ─────
    private void OnLogPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (sender is not TerminalLog log) return;
        switch (e.PropertyName)
        {
            case nameof(TerminalLog.Revision):
                TerminalText.LogChanged();
                break;

            case nameof(TerminalLog.AutoScroll):
                if (log.AutoScroll) TerminalScrollViewer.ScrollToEnd();
                break;
        }
    }

    private void OnScrollChanged(object? sender, ScrollChangedEventArgs e)
    {
        UpdateViewport();
        if (_log?.AutoScroll != true) return;
        // Volta automaticamente para o fim quando a altura do conteúdo ou do viewport muda.
        if (e.ExtentDelta.Y != 0 || e.ViewportDelta.Y != 0) TerminalScrollViewer.ScrollToEnd();
    }

    /// <summary>Converte <see cref="ScrollViewer.Offset"/> em coordenada do conteúdo (descontando o Padding do viewer) e repassa
    /// a altura do viewport à <see cref="LogTextView"/>.</summary>
    private void UpdateViewport() =>
        TerminalText.SetViewport(TerminalScrollViewer.Offset.Y - TerminalScrollViewer.Padding.Top, TerminalScrollViewer.Viewport.Height);

    private void OnDragScrollRequested(double distance)
    {
        // Without the floor of zero, content shorter than the viewport gives a negative max and
        // Math.Clamp throws because min exceeds max; extent 300 and viewport 500 give maxY 0.
        double maxY = Math.Max(0, TerminalScrollViewer.Extent.Height - TerminalScrollViewer.Viewport.Height);
        TerminalScrollViewer.Offset = new Vector(0, Math.Clamp(TerminalScrollViewer.Offset.Y + distance, 0, maxY));
    }
}
