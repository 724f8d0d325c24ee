/*
 * Hosts the Galvo machine's main window. The constructor marks Galvo as the current machine type,
 * loads its temporary SVG and G-code files, and routes the view model's toast, activation and
 * update events into on-screen notifications. Each of those subscriptions is removed when the
 * window closes. Closing is intercepted: the first attempt is cancelled, the conveyor belt is
 * stopped if it is running and a machine is connected, pending SVG files are flushed, and then the
 * window closes itself again. Selections on the navigation rail are forwarded to the shell view
 * model's navigation header.
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.Notifications;
using DorleLix.Modules.Shared.Features.Gcode;
using DorleLix.Modules.Shared.Features.Svg;
using static DorleLix.Modules.Shared.Services.Machine.Utils.Enums;
using DorleLix.Modules.Shared.Utils;
using System.Threading.Tasks;
using DorleLix.Modules.Shared.Components.Updates;
using DorleLix.Modules.Shared.ViewModels;


namespace DorleLix.Modules.Galvo;

public partial class GalvoWindow : Window
{
    private readonly WindowNotificationManager _notificationManager;
    private readonly GalvoViewModel _viewModel;
    private bool _allowCloseWithoutStop;
    private bool _isStoppingConveyorForClose;

    public GalvoWindow(GalvoViewModel vm)
    {
        // The shared machine type and the Galvo temp files are set before InitializeComponent
        // builds the XAML controls.
        Globals.CurrentMachineType = nameof(MachineType.Galvo);
        UserSvgFiles.Instance.LoadTempFiles(MachineType.Galvo);
        UserGcodeFiles.Instance.LoadTempFiles(MachineType.Galvo);
        InitializeComponent();

        WindowState = Globals.UserSettings.AppSettings.EstadoDaJanela;

        DataContext = vm;
        _viewModel = vm;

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
        // Each handler added above is detached on Closed, so the view model's events stop
        // referencing this window once it is gone.
        Closed += (_, _) => vm.ToastRequested -= OnToastRequested;
        Closed += (_, _) => vm.WarningToastRequested -= OnWarningToastRequested;
        Closed += (_, _) => vm.ActivationRequested -= OnActivationRequested;
        Closed += (_, _) => vm.Updates.NoticeRequested -= OnUpdateNotice;
        Closing += OnClosing;

        // A reactive command only runs once its observable is subscribed, so Subscribe is what
        // actually opens the SVG view as the start page.
        vm.GoToSvgView.Execute().Subscribe();
        // Tutorial: roda só na 1ª vez.
        Opened += (_, _) => Avalonia.Threading.Dispatcher.UIThread.Post(
            () => vm.Tutorial.StartIfFirstRun(),
            Avalonia.Threading.DispatcherPriority.Background);
    }

    /// <summary>
    /// An async void handler cannot hold the close open while it awaits, so every first attempt is
    /// cancelled and Close is called again later.
    /// </summary>
    private async void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (_allowCloseWithoutStop)
            return;

        e.Cancel = true;
        // Any further close requests made while the shutdown work runs are cancelled and ignored.
        if (_isStoppingConveyorForClose)
            return;

        _isStoppingConveyorForClose = true;
        try
        {
            // The belt is only stopped when it is active and IsLaserReadyForConveyorStop reports a
            // connected machine.
            if (_viewModel.GCodeViewModel.CameraExecutionSettings.BeltActive && IsLaserReadyForConveyorStop())
                await _viewModel.GCodeViewModel.StopConveyorForShutdownAsync();
        }
        catch
        {
            // A failed belt stop must not keep the window from closing.
        }
        finally
        {
            // Because this runs in finally, files are flushed and the window closes even if the
            // belt stop threw. The flag lets the second Close pass straight through.
            await FlushSvgFilesForCloseAsync();
            _allowCloseWithoutStop = true;
            Close();
        }
    }

    private async Task FlushSvgFilesForCloseAsync()
    {
        // Flush errors are swallowed so they cannot block closing.
        try { await _viewModel.SvgViewModel.FlushForShutdownAsync(); } catch { }
    }

    private bool IsLaserReadyForConveyorStop()
    {
        // The machine counts as ready when the status title does not contain "Desconectado"
        // (case-insensitive) and a current machine name is set.
        return !_viewModel.MachineStatusTitle.Contains("Desconectado", StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(_viewModel.CurrentMachine);
    }

    private void OnActivationRequested()
    {
        // A minimized window is restored as maximized, not to its earlier state.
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
            System.TimeSpan.FromSeconds(3)));
    }

    private void OnWarningToastRequested(string message)
    {
        _notificationManager.Show(new Notification(
            "Aviso",
            message,
            NotificationType.Warning,
            System.TimeSpan.FromSeconds(4)));
    }

    private void OnUpdateNotice(UpdateNotice notice)
    {
        // The notice is queued onto the UI thread before it is shown. Clicking it runs the update
        // open command.
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            _notificationManager.Show(new Notification(
                notice.Title,
                notice.Message,
                NotificationType.Information,
                System.TimeSpan.FromSeconds(12),
                () => _viewModel.Updates.OpenCommand.Execute().Subscribe()));
        });
    }


    private void RailNav_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Deselections, which add no items, are ignored. Only the first added tab's Tag is
        // forwarded.
        if (e.AddedItems.Count > 0 && DataContext is IShellViewModel shellViewModel)
        {
            if (e.AddedItems[0] is Shared.Components.NavigationHeader.TabItemModel selectedTab)
            {
                shellViewModel.NavigationHeader.OnTabSelectionChanged(selectedTab.Tag);
            }
        }
    }
}
