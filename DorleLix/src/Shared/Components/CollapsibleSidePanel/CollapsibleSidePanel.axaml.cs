/*
 * Avalonia user control for a side panel that the user can open and collapse. It exposes styled
 * properties for the header, header extra, panel and collapsed content, width and padding.
 * IsCollapsed mirrors the inverse of IsOpen: the constructor sets it once, and OnPropertyChanged
 * updates it on every later IsOpen change. The toggle click handler only flips IsOpen and relies
 * on that path to update IsCollapsed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace DorleLix.Modules.Shared.Components.CollapsibleSidePanel;

    public partial class CollapsibleSidePanel : UserControl
    {
        public string Header
        {
            get => GetValue<string>(HeaderProperty);
            set => SetValue(HeaderProperty, value);
        }

        public bool IsOpen
        {
            get => GetValue<bool>(IsOpenProperty);
            set => SetValue(IsOpenProperty, value);
        }

        /// <summary>
        /// Only this class can set it through the property; it holds the negation of IsOpen, so
        /// collapsed-state bindings can read it directly.
        /// </summary>
        public bool IsCollapsed
        {
            get => GetValue<bool>(IsCollapsedProperty);
            private set => SetValue(IsCollapsedProperty, value);
        }
        
        public double PanelWidth
        {
            get => GetValue<double>(PanelWidthProperty);
            set => SetValue(PanelWidthProperty, value);
        }
        
        public object? HeaderExtra
        {
            get => GetValue<object?>(HeaderExtraProperty);
            set => SetValue(HeaderExtraProperty, value);
        }
        
        public object? CollapsedContent
        {
            get => GetValue<object?>(CollapsedContentProperty);
            set => SetValue(CollapsedContentProperty, value);
        }
        
        public object? PanelContent
        {
            get => GetValue<object?>(PanelContentProperty);
            set => SetValue(PanelContentProperty, value);
        }

        public Thickness ContentPadding
        {
            get => GetValue<Thickness>(ContentPaddingProperty);
            set => SetValue(ContentPaddingProperty, value);
        }

        public CollapsibleSidePanel()
        {
            InitializeComponent();
            // Defaults do not raise a property change, so the initial state is synced here; with
            // the default IsOpen of true, IsCollapsed becomes false.
            IsCollapsed = !IsOpen;
        }

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);

            // Any IsOpen change, whether from a binding, code or Toggle_Click, recomputes
            // IsCollapsed here after the base handling.
            if (change.Property == IsOpenProperty)
                IsCollapsed = !IsOpen;
        }

        private void Toggle_Click(object? sender, RoutedEventArgs e)
        {
            // Flipping IsOpen raises OnPropertyChanged, which then updates IsCollapsed.
            IsOpen = !IsOpen;
        }

        public static readonly StyledProperty<string> HeaderProperty = AvaloniaProperty.Register<CollapsibleSidePanel, string>("Header", defaultValue: string.Empty);
        /// <summary>
        /// The panel starts open unless IsOpen is set otherwise.
        /// </summary>
        public static readonly StyledProperty<bool> IsOpenProperty = AvaloniaProperty.Register<CollapsibleSidePanel, bool>("IsOpen", defaultValue: true);
        public static readonly StyledProperty<bool> IsCollapsedProperty = AvaloniaProperty.Register<CollapsibleSidePanel, bool>("IsCollapsed", defaultValue: false);

        public static readonly StyledProperty<double> PanelWidthProperty = AvaloniaProperty.Register<CollapsibleSidePanel, double>("PanelWidth", defaultValue: 384);

        public static readonly StyledProperty<object?> HeaderExtraProperty = AvaloniaProperty.Register<CollapsibleSidePanel, object?>("HeaderExtra");
        public static readonly StyledProperty<object?> CollapsedContentProperty = AvaloniaProperty.Register<CollapsibleSidePanel, object?>("CollapsedContent");
        public static readonly StyledProperty<object?> PanelContentProperty = AvaloniaProperty.Register<CollapsibleSidePanel, object?>("PanelContent");
        /// <summary>
        /// A single-value Thickness gives the same padding, 16, on all four sides.
        /// </summary>
        public static readonly StyledProperty<Thickness> ContentPaddingProperty = AvaloniaProperty.Register<CollapsibleSidePanel, Thickness>("ContentPadding", defaultValue: new Thickness(16));
    }
