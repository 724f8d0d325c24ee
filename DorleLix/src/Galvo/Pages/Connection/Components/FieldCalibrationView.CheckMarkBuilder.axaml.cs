/*
 * Builds the visual for one calibration check mark, with every value bound by name to the current
 * data context. A canvas the size of Diameter holds an ellipse and a text label. The ellipse's
 * style classes switch on and off with the state flags, and it sends pointer press, move and
 * release to the view's handlers.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;

namespace DorleLix.Modules.Galvo.Pages.Connection.Components;

public partial class FieldCalibrationView
{
    private Canvas BuildCheckMark()
    {
        var canvas = new Canvas();
        canvas.Bind(Layoutable.WidthProperty, new Binding("Diameter"));
        canvas.Bind(Layoutable.HeightProperty, new Binding("Diameter"));
        // The label sits past the canvas's right edge, so clipping is turned off to keep it
        // visible.
        canvas.ClipToBounds = false;

        var mark = new Ellipse();
        canvas.Children.Add(mark);
        mark.Classes.Add("mark");
        mark.BindClass("adjusted", new Binding("IsAdjusted"), null);
        mark.BindClass("missing", new Binding("IsMissing"), null);
        mark.BindClass("excluded", new Binding("IsExcluded"), null);
        mark.BindClass("problem", new Binding("IsProblem"), null);
        mark.BindClass("selected", new Binding("IsSelected"), null);
        mark.Bind(Layoutable.WidthProperty, new Binding("Diameter"));
        mark.Bind(Layoutable.HeightProperty, new Binding("Diameter"));
        mark.Bind(Shape.StrokeThicknessProperty, new Binding("StrokeThickness"));
        // Already-handled events are skipped. Press, move and release are registered alike so the
        // handlers see one whole gesture.
        mark.AddHandler(InputElement.PointerPressedEvent, CheckMark_PointerPressed, RoutingStrategies.Direct | RoutingStrategies.Bubble, false);
        mark.AddHandler(InputElement.PointerMovedEvent, CheckMark_PointerMoved, RoutingStrategies.Direct | RoutingStrategies.Bubble, false);
        mark.AddHandler(InputElement.PointerReleasedEvent, CheckMark_PointerReleased, RoutingStrategies.Direct | RoutingStrategies.Bubble, false);

        var label = new TextBlock();
        canvas.Children.Add(label);
        label.Classes.Add("markLabel");
        label.BindClass("problem", new Binding("IsProblem"), null);
        label.Bind(TextBlock.TextProperty, new Binding("ShortLabel"));
        // A left offset equal to Diameter starts the label at the ellipse's right edge; for
        // example, Diameter 12 puts it at x = 12.
        label.Bind(Canvas.LeftProperty, new Binding("Diameter"));
        label.Bind(Canvas.TopProperty, new Binding("LabelTop"));
        // Pointer input falls through the label, so only the ellipse reacts to it.
        label.IsHitTestVisible = false;

        return canvas;
    }
}
