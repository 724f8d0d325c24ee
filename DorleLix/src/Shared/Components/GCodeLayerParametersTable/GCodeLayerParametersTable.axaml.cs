/*
 * Avalonia control that holds a list of layer parameter summaries, an editable switch, two
 * commands and a HasLayerChanges flag. When Layers is replaced, the old handlers are detached, the
 * flag is cleared and each new layer gets a PropertyChanged handler. Edits to power, velocity,
 * frequency or Q-pulse then set the flag. If the list raises collection events, items added later
 * are hooked too. If the apply command is also an IObservable of Unit, each value it emits clears
 * the flag.
 */
using System.Collections.Specialized;
using System.ComponentModel;
using System.Reactive.Disposables;
using Avalonia;
using Avalonia.Controls;
using DorleLix.Modules.Shared.Features.Gcode;

namespace DorleLix.Modules.Shared.Components.GCodeLayerParametersTable;

public partial class GCodeLayerParametersTable : UserControl
{
    public static readonly StyledProperty<IReadOnlyList<GCodeLayerParameterSummary>> LayersProperty =
        AvaloniaProperty.Register<GCodeLayerParametersTable, IReadOnlyList<GCodeLayerParameterSummary>>(nameof(Layers));

    public static readonly StyledProperty<bool> IsEditableProperty =
        AvaloniaProperty.Register<GCodeLayerParametersTable, bool>(nameof(IsEditable));

    public static readonly StyledProperty<System.Windows.Input.ICommand> ApplyLayerChangesCommandProperty =
        AvaloniaProperty.Register<GCodeLayerParametersTable, System.Windows.Input.ICommand>(nameof(ApplyLayerChangesCommand));

    public static readonly StyledProperty<System.Windows.Input.ICommand> ToggleLayerVisibilityCommandProperty =
        AvaloniaProperty.Register<GCodeLayerParametersTable, System.Windows.Input.ICommand>(nameof(ToggleLayerVisibilityCommand));

    public static readonly StyledProperty<bool> HasLayerChangesProperty =
        AvaloniaProperty.Register<GCodeLayerParametersTable, bool>(nameof(HasLayerChanges));

    /// <summary>
    /// Subscription to the current apply command's emissions; it is disposed and replaced whenever
    /// ApplyLayerChangesCommand changes.
    /// </summary>
    private System.IDisposable? _commandSubscription;
    /// <summary>
    /// Unsubscribe actions for every layer handler and for the collection handler. They are
    /// disposed together when Layers is replaced, so a previous list can no longer set the flag.
    /// </summary>
    private readonly List<System.IDisposable> _layerSubscriptions = [];

    public IReadOnlyList<GCodeLayerParameterSummary> Layers
    {
        get => GetValue(LayersProperty);
        set => SetValue(LayersProperty, value);
    }

    public bool IsEditable
    {
        get => GetValue(IsEditableProperty);
        set => SetValue(IsEditableProperty, value);
    }

    public System.Windows.Input.ICommand? ApplyLayerChangesCommand
    {
        get => GetValue(ApplyLayerChangesCommandProperty);
        set => SetValue(ApplyLayerChangesCommandProperty, value);
    }

    public System.Windows.Input.ICommand? ToggleLayerVisibilityCommand
    {
        get => GetValue(ToggleLayerVisibilityCommandProperty);
        set => SetValue(ToggleLayerVisibilityCommandProperty, value);
    }

    public bool HasLayerChanges
    {
        get => GetValue(HasLayerChangesProperty);
        set => SetValue(HasLayerChangesProperty, value);
    }

    public GCodeLayerParametersTable()
    {
        InitializeComponent();
    }

    private void SubscribeToLayer(GCodeLayerParameterSummary layer)
    {
        PropertyChangedEventHandler handler = (_, e) =>
        {
            // Only these four values raise the flag, so toggling IsVisible through the
            // visibility button never shows the apply button.
            if (e.PropertyName is nameof(GCodeLayerParameterSummary.PowerPercent)
                or nameof(GCodeLayerParameterSummary.VelocityPercent)
                or nameof(GCodeLayerParameterSummary.FrequencyKhz)
                or nameof(GCodeLayerParameterSummary.QPulseUs))
            {
                HasLayerChanges = true;
            }
        };

        layer.PropertyChanged += handler;
        // Captures the same delegate instance in the removal, since a lambda handler can only be
        // detached through the exact delegate that was attached.
        _layerSubscriptions.Add(Disposable.Create(() => layer.PropertyChanged -= handler));
    }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        if (change.Property == LayersProperty)
        {
            // Runs before anything is hooked to the new list, so every handler stays tied to the
            // list that is current.
            foreach (var d in _layerSubscriptions) d.Dispose();
            _layerSubscriptions.Clear();
            // A freshly assigned list starts out with no pending changes, including when the new
            // value is null.
            HasLayerChanges = false;

            if (change.NewValue is IReadOnlyList<GCodeLayerParameterSummary> layers)
            {
                foreach (var layer in layers) SubscribeToLayer(layer);

                // Re-subscribe when the collection changes
                if (layers is INotifyCollectionChanged nc)
                {
                    NotifyCollectionChangedEventHandler collectionHandler = (_, e) =>
                    {
                        // Any add, remove, replace or reset clears the flag. Only NewItems are
                        // hooked, and handlers on removed items are released only when Layers
                        // itself is replaced.
                        HasLayerChanges = false;
                        if (e.NewItems is not null)
                            foreach (GCodeLayerParameterSummary l in e.NewItems)
                                SubscribeToLayer(l);
                    };
                    nc.CollectionChanged += collectionHandler;
                    _layerSubscriptions.Add(Disposable.Create(() => nc.CollectionChanged -= collectionHandler));
                }
            }
        }
        else if (change.Property == ApplyLayerChangesCommandProperty)
        {
            _commandSubscription?.Dispose();
            // The cast yields null for a command that does not emit Unit values. No subscription
            // is then made, and only replacing Layers or a collection change clears the flag.
            _commandSubscription = (change.NewValue as System.IObservable<System.Reactive.Unit>)
                ?.Subscribe(_ => HasLayerChanges = false);
        }
    }
}
