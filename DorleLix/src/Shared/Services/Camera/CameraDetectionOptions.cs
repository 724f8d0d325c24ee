/*
 * Holds the tunable object-detection and Kalman tracking settings, with constants for their
 * defaults and allowed ranges. Normalized returns a new copy in which each numeric setting is
 * clamped into its range and non-finite floats fall back to their defaults. ToKalmanFilterConfig
 * and IsEquivalentTo both work from such copies, so out-of-range values set on the properties
 * never reach their results. None of these methods change the instance they are called on.
 */
using System;
using CameraDLL.Models;

namespace DorleLix.Modules.Shared.Services.Camera;

public sealed class CameraDetectionOptions
{
    /// <summary>
    /// Normalized clamps MaxObjects to 1..20 and MaxDetectionFps to 5..30, so 0 objects becomes 1
    /// and 60 fps becomes 30.
    /// </summary>
    public const int MinObjects = 1;
    public const int MaxObjectsLimit = 20;
    public const int DefaultMaxObjects = 5;

    public const int MinDetectionFps = 5;
    public const int MaxDetectionFpsLimit = 30;
    public const int DefaultMaxDetectionFps = 10;

    public const float DefaultKalmanDistThreshold = 50f;
    public const int DefaultKalmanMaxSkipped = 5;
    public const float DefaultKalmanDt = 1f;
    public const float DefaultKalmanProcessNoise = 0.01f;
    public const float DefaultKalmanMeasurementNoise = 0.1f;

    /// <summary>
    /// These are the range limits for the Kalman settings. The float limits are applied through
    /// ClampOrDefault, so NaN or infinity take the default value instead of a bound.
    /// </summary>
    public const float MinKalmanDistThreshold = 1f;
    public const float MaxKalmanDistThreshold = 1000f;
    public const int MinKalmanMaxSkipped = 0;
    public const int MaxKalmanMaxSkipped = 100;
    public const float MinKalmanDt = 0.01f;
    public const float MaxKalmanDt = 10f;
    public const float MinKalmanNoise = 0.0001f;
    public const float MaxKalmanNoise = 100f;

    public int MaxObjects { get; set; } = DefaultMaxObjects;
    public int MaxDetectionFps { get; set; } = DefaultMaxDetectionFps;
    public bool StabilizeImage { get; set; } = true;
    public bool DetectInnerContours { get; set; }
    public float KalmanDistThreshold { get; set; } = DefaultKalmanDistThreshold;
    public int KalmanMaxSkipped { get; set; } = DefaultKalmanMaxSkipped;
    public float KalmanDt { get; set; } = DefaultKalmanDt;
    public float KalmanProcessNoise { get; set; } = DefaultKalmanProcessNoise;
    public float KalmanMeasurementNoise { get; set; } = DefaultKalmanMeasurementNoise;

    /// <summary>
    /// Returns a fresh instance rather than altering this one. The two booleans are copied as they
    /// are, since they have no range.
    /// </summary>
    public CameraDetectionOptions Normalized() => new()
    {
        MaxObjects = Math.Clamp(MaxObjects, MinObjects, MaxObjectsLimit),
        MaxDetectionFps = Math.Clamp(MaxDetectionFps, MinDetectionFps, MaxDetectionFpsLimit),
        StabilizeImage = StabilizeImage,
        DetectInnerContours = DetectInnerContours,
        KalmanDistThreshold = ClampOrDefault(KalmanDistThreshold, MinKalmanDistThreshold, MaxKalmanDistThreshold, DefaultKalmanDistThreshold),
        KalmanMaxSkipped = Math.Clamp(KalmanMaxSkipped, MinKalmanMaxSkipped, MaxKalmanMaxSkipped),
        KalmanDt = ClampOrDefault(KalmanDt, MinKalmanDt, MaxKalmanDt, DefaultKalmanDt),
        KalmanProcessNoise = ClampOrDefault(KalmanProcessNoise, MinKalmanNoise, MaxKalmanNoise, DefaultKalmanProcessNoise),
        KalmanMeasurementNoise = ClampOrDefault(KalmanMeasurementNoise, MinKalmanNoise, MaxKalmanNoise, DefaultKalmanMeasurementNoise)
    };

    private static float ClampOrDefault(float value, float min, float max, float fallback)
    {
        // Math.Clamp lets NaN through, so non-finite values are caught first. For example, NaN for
        // KalmanDt yields 1, while 50 is clamped to the maximum of 10.
        if (!float.IsFinite(value))
            return fallback;

        return Math.Clamp(value, min, max);
    }

    public KalmanFilterConfig ToKalmanFilterConfig()
    {
        // Normalizing here keeps the filter config inside the allowed ranges even when the
        // properties hold arbitrary values.
        var normalized = Normalized();

        return new KalmanFilterConfig
        {
            DistThreshold = normalized.KalmanDistThreshold,
            MaxSkipped = normalized.KalmanMaxSkipped,
            Dt = normalized.KalmanDt,
            ProcessNoise = normalized.KalmanProcessNoise,
            MeasurementNoise = normalized.KalmanMeasurementNoise
        };
    }

    public bool IsEquivalentTo(CameraDetectionOptions? other)
    {
        if (other == null)
            return false;

        // Both sides are normalized first, so settings that differ only beyond the limits compare
        // equal: MaxObjects 25 and 20 both become 20. Float fields are compared with exact
        // equality.
        var left = Normalized();
        var right = other.Normalized();
        return left.MaxObjects == right.MaxObjects
               && left.MaxDetectionFps == right.MaxDetectionFps
               && left.StabilizeImage == right.StabilizeImage
               && left.DetectInnerContours == right.DetectInnerContours
               && left.KalmanDistThreshold == right.KalmanDistThreshold
               && left.KalmanMaxSkipped == right.KalmanMaxSkipped
               && left.KalmanDt == right.KalmanDt
               && left.KalmanProcessNoise == right.KalmanProcessNoise
               && left.KalmanMeasurementNoise == right.KalmanMeasurementNoise;
    }
}
