/*
 * Keeps a 2D transform (position offset, rotation, per-axis scale and a centre) plus input and
 * output paths that a subclass's Apply writes into a file. The absolute setters replace values,
 * while the relative ones add to position or rotation and multiply scale. A snapshot of the
 * transform taken at construction is what Reset restores, and UpdateInitialState moves that
 * baseline.
 */
using System.Globalization;

namespace DorleLix.Modules.Shared.Services.FileTransformation;

public abstract class BaseTransformService : IFileTransform
{
    public float PositionX { get; set; }
    public float PositionY { get; set; }
    public float Rotation { get; set; }
    public string InputFilePath { get; set; } = string.Empty;
    public string OutputFilePath { get; set; } = string.Empty;
    public float ScaleX { get; set; } = 1.0f;
    public float ScaleY { get; set; } = 1.0f;
    public float CenterX { get; set; }
    public float CenterY { get; set; }
    private float _initialPositionX;
    private float _initialPositionY;
    private float _initialRotation;
    private float _initialScaleX = 1.0f;
    private float _initialScaleY = 1.0f;
    private float _initialCenterX;
    private float _initialCenterY;

    protected BaseTransformService()
    {
        // Property initializers run before this body, so the snapshot holds scale 1 and zero for
        // the rest. Values a derived constructor sets afterwards are not in it unless
        // UpdateInitialState is called.
        SaveInitialState();
    }

    /// <summary>
    /// Invariant culture keeps '.' as the decimal separator on every locale, so 1.5f gives "1.5"
    /// and never "1,5".
    /// </summary>
    protected static string F(float v) => v.ToString(CultureInfo.InvariantCulture);

    public virtual void TranslateAbsolute(float x, float y)
    {
        PositionX = x;
        PositionY = y;
    }

    public virtual void RotateAbsolute(float angle)
    {
        Rotation = angle;
    }

    public virtual void ScaleAbsolute(float scaleX, float scaleY)
    {
        ScaleX = scaleX;
        ScaleY = scaleY;
    }

    public virtual void TranslateRelative(float x, float y)
    {
        PositionX += x;
        PositionY += y;
    }

    public virtual void RotateRelative(float angle)
    {
        Rotation += angle;
    }

    /// <summary>
    /// Factors compound: ScaleRelative(2, 2) twice turns scale 1 into 4.
    /// </summary>
    public virtual void ScaleRelative(float factorX, float factorY)
    {
        ScaleX *= factorX;
        ScaleY *= factorY;
    }

    /// <summary>
    /// The centre is restored too, so a centre computed after construction is discarded. The file
    /// paths are left unchanged.
    /// </summary>
    public virtual void Reset()
    {
        PositionX = _initialPositionX;
        PositionY = _initialPositionY;
        Rotation = _initialRotation;
        ScaleX = _initialScaleX;
        ScaleY = _initialScaleY;
        CenterX = _initialCenterX;
        CenterY = _initialCenterY;
    }

    private void SaveInitialState()
    {
        _initialPositionX = PositionX;
        _initialPositionY = PositionY;
        _initialRotation = Rotation;
        _initialScaleX = ScaleX;
        _initialScaleY = ScaleY;
        _initialCenterX = CenterX;
        _initialCenterY = CenterY;
    }

    /// <summary>
    /// Lets a subclass make the current transform the new baseline that Reset returns to.
    /// </summary>
    protected void UpdateInitialState()
    {
        SaveInitialState();
    }

    public abstract void Apply();
}
