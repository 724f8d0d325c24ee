/*
 * Hosts the Cartesian machine screen: the constructor records the machine type globally, loads
 * that machine's temporary SVG and G-code files, restores the saved window state and binds the
 * view model. View-model events are turned into toast notifications or window activation, and each
 * subscription is removed again on Closed. Closing is intercepted so the SVG view model can flush
 * before the window really closes. The first-run tutorial starts after the window opens. Rail
 * navigation forwards the selected tab's tag to the navigation header.
 */
using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Controls.Notifications;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using DorleLix.Modules.Shared.Components.NavigationHeader;
using DorleLix.Modules.Shared.Components.Tutorial;
using DorleLix.Modules.Shared.Components.Updates;
using DorleLix.Modules.Shared.Features.Gcode;
using DorleLix.Modules.Shared.Features.Svg;
using static DorleLix.Modules.Shared.Services.Machine.Utils.Enums;
using DorleLix.Modules.Shared.Utils;

namespace DorleLix;

public partial class CartesianWindow : Window
{
    /// <summary>
    /// Shows at most three toasts at once, in the top-right corner.
    /// </summary>
    private readonly WindowNotificationManager _notificationManager;
    private readonly Modules.Cartesian.CartesianViewModel _viewModel;
    private bool _allowClose;
    private bool _isPreparingToClose;

    public CartesianWindow(Modules.Cartesian.CartesianViewModel vm)
    {
        _viewModel = vm;
        Globals.CurrentMachineType = "Cartesiano";
        UserSvgFiles.Instance.LoadTempFiles(MachineType.Cartesian);
        UserGcodeFiles.Instance.LoadTempFiles(MachineType.Cartesian);
        InitializeComponent();

        WindowState = Globals.UserSettings.AppSettings.EstadoDaJanela;
        DataContext = vm;

        _notificationManager = new WindowNotificationManager(this)
        {
            Position = NotificationPosition.TopRight,
            MaxItems = 3,
            Margin = new Avalonia.Thickness(12)
        };

        vm.ToastRequested += OnToastRequested;
        vm.WarningToastRequested += OnWarningToastRequested;
        vm.ActivationRequested += OnActivationRequested;
        vm.Updates.NoticeRequested += OnUpdateNotice;
        // Unsubscribing on Closed stops the view model's events from still referencing this window
        // after it closes.
        Closed += (_, _) => vm.ToastRequested -= OnToastRequested;
        Closed += (_, _) => vm.WarningToastRequested -= OnWarningToastRequested;
        Closed += (_, _) => vm.ActivationRequested -= OnActivationRequested;
        Closed += (_, _) => vm.Updates.NoticeRequested -= OnUpdateNotice;
        Closing += OnClosing;

        vm.GoToSvgView.Execute();
        // Dispara a inicialização em etapas para preencher a ComboBox e buscar a porta.
        vm.ConnectionsViewModel.InitializeAsync();

        Opened += (_, _) =>
        {
            // Posting at Background priority defers the tutorial until work queued at higher
            // priority after Opened has run.
            Dispatcher.UIThread.Post(() => vm.Tutorial.StartIfFirstRun(), DispatcherPriority.Background);
        };
    }
    
    /// <summary>
    /// The handler is async void and its caller does not await it, so e.Cancel must be set
    /// synchronously before the first await or the close would proceed during the flush.
    /// </summary>
    private async void OnClosing(object? sender, CancelEventArgs e)
    {
        if (_allowClose)
            return;

        e.Cancel = true;

        // Further close requests during the flush are cancelled and ignored, so the flush runs
        // only once.
        if (_isPreparingToClose)
            return;

        _isPreparingToClose = true;
        try
        {
            await _viewModel.SvgViewModel.FlushForShutdownAsync();
        }
        catch (Exception)
        {
            // A janela ainda deve fechar.
        }
        finally
        {
            // The flag is set before Close() so the re-entrant Closing call returns at the first
            // check and lets the window close, even when the flush threw.
            _allowClose = true;
            Close();
        }
    }

    private void OnUpdateNotice(UpdateNotice notice)
    {
        // Post marshals the toast onto the UI thread whatever thread raised the notice.
        Dispatcher.UIThread.Post(() =>
            _notificationManager.Show(new Notification(
                notice.Title,
                notice.Message,
                NotificationType.Information,
                TimeSpan.FromSeconds(12),
                onClick: () =>
                {
                    // ReactiveCommandBase implements IObservable<TCommandResult>, so callers
                    // must subscribe so downstream side effects actually run.
                    if (DataContext is Modules.Cartesian.CartesianViewModel vm)
                        vm.Updates.OpenCommand.Execute().Subscribe();
                })));
    }

    private void OnActivationRequested()
    {
        // A minimized window comes back maximized, not in its earlier state.
        if (WindowState == WindowState.Minimized)
            WindowState = WindowState.Maximized;

        Activate();
    }

    private void OnToastRequested(string message)
    {
        _notificationManager.Show(new Notification(
            "Sucesso",
            message,
            NotificationType.Success,
            TimeSpan.FromSeconds(3)));
    }

    private void OnWarningToastRequested(string message)
    {
        _notificationManager.Show(new Notification(
            "Aviso",
            message,
            NotificationType.Warning,
            TimeSpan.FromSeconds(4)));
    }

    private void RailNav_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Clearing the selection adds no items, so there is nothing to forward; only the first
        // added item is used.
        if (e.AddedItems.Count == 0) return;
        if (DataContext is not Modules.Shared.ViewModels.IShellViewModel vm) return;
        if (e.AddedItems[0] is not TabItemModel item) return;

        vm.NavigationHeader.OnTabSelectionChanged(item.Tag);
    }
}
