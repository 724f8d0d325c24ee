/*
 * Contract for transforming a file from an input path to an output path. It holds position,
 * rotation, scale on each axis and a center point, and offers absolute and relative forms of
 * translate, rotate and scale, plus Apply and Reset.
 */
namespace DorleLix.Modules.Shared.Services.FileTransformation
{
    public interface IFileTransform
    {
        string InputFilePath { get; set; }
        string OutputFilePath { get; set; }

        float PositionX { get; set; }
        float PositionY { get; set; }
        float Rotation { get; set; }
        float ScaleX { get; set; }
        float ScaleY { get; set; }
        float CenterX { get; set; }
        float CenterY { get; set; }

        void TranslateAbsolute(float x, float y);
        void RotateAbsolute(float angle);
        void ScaleAbsolute(float scaleX, float scaleY);

        void TranslateRelative(float x, float y);
        void RotateRelative(float angle);
        void ScaleRelative(float scaleX, float scaleY);

        void Apply();
        void Reset();
    }
}
