/*
 * Holds a 2D point whose coordinates may each be null and stay settable after construction.
 */
namespace DorleLix.Modules.Shared.Services.Camera
{
    public record Point2D
    {
        public double? X { get; set; }
        public double? Y { get; set; }

        public Point2D(double? x, double? y)
        {
            X = x;
            Y = y;
        }
    }
}
