/*
 * Pairs a numeric camera identifier with its required display name.
 */
namespace DorleLix.Modules.Shared.Services.Camera
{
    public class CameraInfo
    {
        public int Id { get; set; }
        public required string Name { get; set; }
    }
}
