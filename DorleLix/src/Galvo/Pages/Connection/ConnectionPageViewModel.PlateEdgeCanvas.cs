using Avalonia;

namespace DorleLix.Modules.Galvo.Pages.Connection {
    /// <summary>
    /// Represents a single plate-edge polyline window extended to one plate side.
    /// </summary>
    /// <param name="StartPoint">The first clipped side-line endpoint in canvas pixels.</param>
    /// <param name="EndPoint">The second clipped side-line endpoint in canvas pixels.</param>
    /// <param name="Thickness">The line thickness in canvas pixels.</param>
    public sealed record PlateEdgeLine(Point StartPoint, Point EndPoint, double Thickness);
}
