/*
 * Draws a tutorial overlay over the window. A scrim darkens everything except a rounded hole
 * around the current step's target control, a ring outlines that hole, and a callout card sits
 * where TutorialCalloutLayout places it. Changes to the view model's IsOpen or Current reset the
 * per-step state, start a 150 ms timer and move focus to the Next button. Each tick and each size
 * change runs Refresh, which finds the target, works out the hole and measures the card. It
 * rewrites the scrim, ring and card position only when one of those results has changed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using IconPacks.Avalonia.Lucide;
using DorleLix.Modules.Shared.Features.Tutorial;
using DorleLix.Modules.Shared.ViewModels.Tutorial;

namespace DorleLix.Modules.Shared.Components.Tutorial;

public partial class TutorialOverlay : UserControl
{
    /// <summary>
    /// RingPadding enlarges the target's bounds on every side to form the hole. RingRadius is the
    /// corner radius, which RoundedRect reduces on small holes.
    /// </summary>
    private const double RingPadding = 6;
    private const double RingRadius = 10;
    /// <summary>
    /// At 150 ms per tick, the status is refreshed about every 1.95 s.
    /// </summary>
    private const int StatusEveryTicks = 13;
    /// <summary>
    /// This is how long after a step appears the card stays hidden while its target is missing.
    /// After that time, failed searches are retried only every SlowSearchEvery instead of on every
    /// tick.
    /// </summary>
    internal TimeSpan TargetPatience { get; set; } = DefaultPatience;
    private static readonly TimeSpan DefaultPatience = TimeSpan.FromMilliseconds(900);
    private static readonly TimeSpan SlowSearchEvery = TimeSpan.FromMilliseconds(500);

    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(150) };
    private TutorialViewModel? _vm;
    /// <summary>
    /// Refresh compares this by reference with the view model's current step, so a step change it
    /// has not been notified of still resets the state.
    /// </summary>
    private TutorialStep? _shownStep;
    private DateTime _shownAt;
    /// <summary>
    /// _scrolledTo makes BringIntoView run once per found target rather than on every tick.
    /// </summary>
    private Control? _target, _scrolledTo;
    private int _ticks;
    private DateTime _nextSearchAt;
    /// <summary>
    /// These hold the inputs of the last layout, so Refresh can skip rebuilding the geometry when
    /// nothing moved.
    /// </summary>
    private Rect? _lastHole;
    private Size _lastOverlay, _lastCard;
    private bool _lastHadTarget;

    public TutorialOverlay()
    {
        InitializeComponent();
        _timer.Tick += (_, _) => Tick();
        SizeChanged += (_, _) => Refresh();
        DataContextChanged += (_, _) => BindToViewModel();
        // Once detached, the timer restarts only through OnStepChanged.
        DetachedFromVisualTree += (_, _) => _timer.Stop();
    }

    private void BindToViewModel()
    {
        // The handler is removed from the previous view model first, so a replaced view model no
        // longer drives this overlay.
        if (_vm != null) _vm.PropertyChanged -= OnViewModelPropertyChanged;
        _vm = DataContext as TutorialViewModel;
        if (_vm != null) _vm.PropertyChanged += OnViewModelPropertyChanged;
        OnStepChanged();
    }

    private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(TutorialViewModel.IsOpen):
            case nameof(TutorialViewModel.Current):
                OnStepChanged();
                break;
            case nameof(TutorialViewModel.Status):
                ShowStatus();
                break;
        }
    }

    private void OnStepChanged()
    {
        _target = null;
        _scrolledTo = null;
        _shownStep = _vm?.Current;
        _shownAt = DateTime.UtcNow;
        // Clearing _nextSearchAt lets the first Refresh search at once. Clearing _lastHole and
        // _lastCard stops the unchanged-layout check from skipping the new step's first layout.
        _nextSearchAt = default;
        _lastHole = null;
        _lastCard = default;
        if (_vm is not { IsOpen: true })
        {
            _timer.Stop();
            return;
        }

        ShowStatus();
        _timer.Start();
        Refresh();
        Dispatcher.UIThread.Post(() => NextButton.Focus(), DispatcherPriority.Background);
    }

    internal void Tick()
    {
        if (_vm is not { IsOpen: true }) { _timer.Stop(); return; }
        // Every 13th tick asks the view model to recompute its status, independently of the layout
        // refresh.
        if (++_ticks % StatusEveryTicks == 0) _vm.RefreshStatus();
        Refresh();
    }

    private void ShowStatus()
    {
        var s = _vm?.Status;
        StatusBox.IsVisible = s != null;
        if (s == null) return;
        StatusText.Text = s.Text;
        (StatusIcon.Kind, StatusIcon.Foreground) = s.Kind switch
        {
            TutorialStatusKind.Ok => (PackIconLucideKind.Check, FindBrush("DueGreenBrush")),
            TutorialStatusKind.Warning => (PackIconLucideKind.TriangleAlert, FindBrush("DueAmberBrush")),
            _ => (PackIconLucideKind.Info, FindBrush("DueTextMutedBrush"))
        };
    }

    /// <summary>
    /// Returns null when the key is missing for the current theme variant or does not resolve to a
    /// brush.
    /// </summary>
    private IBrush? FindBrush(string key)
        => this.TryFindResource(key, ActualThemeVariant, out var hit) && hit is IBrush b ? b : null;

    private void Refresh()
    {
        if (_vm is not { IsOpen: true } || _vm.Current is not { } step
            || Bounds.Width <= 0 || Bounds.Height <= 0)
        {
            return;
        }

        if (ReferenceEquals(step, _shownStep) is false)
        {
            OnStepChanged();
            return;
        }

        // During the first 900 ms _nextSearchAt lies in the past, so every tick searches. After
        // that, each failed search pushes the next attempt 500 ms ahead.
        if (step.Targets.Count > 0 && (_target == null || !StillUsable(_target))
            && DateTime.UtcNow >= _nextSearchAt)
        {
            // The search starts from the top-level window, or from this overlay when it has none.
            _target = TutorialTarget.Find((Visual?)TopLevel.GetTopLevel(this) ?? this, step.Targets, this);
            if (_target == null && DateTime.UtcNow - _shownAt >= TargetPatience)
                _nextSearchAt = DateTime.UtcNow + SlowSearchEvery;
        }

        Rect? hole = null;
        if (_target != null && _target.TranslatePoint(default, this) is { } p)
        {
            // The target's origin is mapped into overlay coordinates, grown by 6 on each side and
            // clipped to the overlay. For example, a target at (100,50) of size 80×30 gives a hole
            // at (94,44) of size 92×42.
            hole = new Rect(p, _target.Bounds.Size).Inflate(RingPadding).Intersect(new Rect(Bounds.Size));
            if (ReferenceEquals(_scrolledTo, _target) is false)
            {
                _scrolledTo = _target;
                _target.BringIntoView();
            }
        }

        // While the patience period runs with no hole, the card is invisible and ignores clicks.
        // Once it ends, the card appears without any hole.
        var waiting = step.Targets.Count > 0 && hole == null
                      && DateTime.UtcNow - _shownAt < TargetPatience;
        Card.Opacity = waiting ? 0 : 1;
        Card.IsHitTestVisible = !waiting;
        Card.MaxHeight = Math.Max(0, Bounds.Height - 32);
        // The space given to the card is 32 less than the overlay in each direction.
        var margin = Card.Margin;
        // Card.Margin carries the card's position, so it is added to the room given to Measure and
        // subtracted from DesiredSize: the card's own size then does not depend on where it sits.
        Card.Measure(new Size(Math.Max(0, Bounds.Width - 32) + margin.Left + margin.Right,
                              Card.MaxHeight + margin.Top + margin.Bottom));
        var cardSize = new Size(Card.DesiredSize.Width - margin.Left - margin.Right,
                                Card.DesiredSize.Height - margin.Top - margin.Bottom);

        if (hole == _lastHole && Bounds.Size == _lastOverlay && cardSize == _lastCard && hole.HasValue == _lastHadTarget)
            return;
        _lastHole = hole;
        _lastOverlay = Bounds.Size; _lastCard = cardSize; _lastHadTarget = hole.HasValue;
        ApplyScrim(hole);
        ApplyRing(hole);

        // The placement's origin becomes a top-left margin, which is why the margin is removed
        // from the measured size above.
        var pos = TutorialCalloutLayout.Place(hole, cardSize, Bounds.Size, step.Placement);
        Card.Margin = new Thickness(pos.Origin.X, pos.Origin.Y, 0, 0);
    }

    /// <summary>
    /// A target is dropped once it leaves the visual tree, becomes hidden or has zero width, and
    /// the search runs again.
    /// </summary>
    private static bool StillUsable(Control target)
        => target.GetVisualRoot() != null && target.IsEffectivelyVisible && target.Bounds.Width > 0;

    private void ApplyScrim(Rect? hole)
    {
        var bounds = new RectangleGeometry(new Rect(Bounds.Size));
        if (hole == null)
        {
            Scrim.Data = bounds;
            return;
        }
        // With EvenOdd, points inside both the full rectangle and the hole fall in two figures and
        // stay unfilled, so the target shows through.
        Scrim.Data = new GeometryGroup
        {
            FillRule = FillRule.EvenOdd,
            Children = { bounds, RoundedRect(hole.Value, RingRadius) }
        };
    }

    private void ApplyRing(Rect? hole)
    {
        Ring.IsVisible = hole.HasValue;
        if (hole is not { } rect) return;
        Ring.Margin = new Thickness(rect.X, rect.Y, 0, 0);
        Ring.Width = rect.Width;
        Ring.Height = rect.Height;
    }

    /// <summary>
    /// The radius is capped at half the shorter side so opposite arcs never overlap: a 92×42 hole
    /// keeps 10, while a 12×8 hole gets 4. The figure runs clockwise from the top edge.
    /// </summary>
    internal static Geometry RoundedRect(Rect r, double radius)
    {
        radius = Math.Min(radius, Math.Min(r.Width, r.Height) / 2);
        var g = new StreamGeometry();
        using (var ctx = g.Open())
        {
            ctx.BeginFigure(new Point(r.X + radius, r.Y), isFilled: true);
            ctx.LineTo(new Point(r.Right - radius, r.Y));
            ctx.ArcTo(new Point(r.Right, r.Y + radius), new Size(radius, radius), 0, false, SweepDirection.Clockwise);
            ctx.LineTo(new Point(r.Right, r.Bottom - radius));
            ctx.ArcTo(new Point(r.Right - radius, r.Bottom), new Size(radius, radius), 0, false, SweepDirection.Clockwise);
            ctx.LineTo(new Point(r.X + radius, r.Bottom));
            ctx.ArcTo(new Point(r.X, r.Bottom - radius), new Size(radius, radius), 0, false, SweepDirection.Clockwise);
            ctx.LineTo(new Point(r.X, r.Y + radius));
            ctx.ArcTo(new Point(r.X + radius, r.Y), new Size(radius, radius), 0, false, SweepDirection.Clockwise);
            ctx.EndFigure(true);
        }
        return g;
    }

    private void Action_Click(object? sender, RoutedEventArgs e)
    {
        // The button's Tag string is the action argument. Subscribing starts the command, and the
        // empty error handler means a failed action is ignored here instead of being raised.
        if (sender is Button { Tag: string target } && _vm != null)
            _vm.RunActionCommand.Execute(target).Subscribe(_ => { }, _ => { });
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // The base handler runs first, so a child that already handled the key keeps it. Only
        // Escape, Enter, Right and Left are consumed here.
        base.OnKeyDown(e);
        if (_vm is not { IsOpen: true } || e.Handled) return;

        switch (e.Key)
        {
            case Key.Escape: _vm.Skip(); break;
            case Key.Enter or Key.Right: _vm.Next(); break;
            case Key.Left: _vm.Back(); break;
            default: return;
        }
        e.Handled = true;
    }
}
