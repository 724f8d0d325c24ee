/*
 * Turns the two mode buttons into a stream of window-open requests that a view subscribes to. Each
 * command pushes a destination into a Subject, and an optional destination given at construction
 * is replayed first to every subscriber of RequestOpenWindow.
 */
using System;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using DorleLix.Modules.Shared.ViewModels;
using DorleLix.Modules.Shared.Utils;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;

namespace DorleLix;

public class MainViewModel : ViewModelBase
{
    /// <summary>
    /// Hot subject: requests pushed while nobody is subscribed are not kept.
    /// </summary>
    private readonly Subject<WindowDestination> _requestOpenWindow;
    private readonly WindowDestination? _initialDestination;
    [Reactive]
    public string Theme { get; set; } = Globals.UserSettings.AppSettings.PreferredTheme;

    public ReactiveCommand<Unit, Unit> HandleCartesianButtonClick { get; }
    public ReactiveCommand<Unit, Unit> HandleGalvoButtonClick { get; }

    /// <summary>
    /// StartWith applies per subscription, so every subscriber, including later ones, first
    /// receives the initial destination and then the live clicks.
    /// </summary>
    public IObservable<WindowDestination> RequestOpenWindow => _initialDestination.HasValue
        ? _requestOpenWindow.StartWith(_initialDestination.Value)
        : _requestOpenWindow;

    /// <summary>
    /// Passes no initial destination, so RequestOpenWindow emits only clicks.
    /// </summary>
    public MainViewModel() : this(null)
    {
    }

    public MainViewModel(WindowDestination? initialDestination)
    {
        _requestOpenWindow = new Subject<WindowDestination>();

        HandleCartesianButtonClick = ReactiveCommand.Create(() => OpenNewWindow(WindowDestination.Cartesian));
        HandleGalvoButtonClick = ReactiveCommand.Create(() => OpenNewWindow(WindowDestination.Galvo));

        // Held for subscribers, since nothing outside can have subscribed during construction.
        if (initialDestination.HasValue)
        {
            _initialDestination = initialDestination.Value;
        }
    }

    private void OpenNewWindow(WindowDestination destination)
    {
        _requestOpenWindow.OnNext(destination);
    }

    public enum WindowDestination
    {
        Cartesian,
        Galvo
    }
}
