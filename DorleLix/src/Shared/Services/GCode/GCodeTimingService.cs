/*
 * Estimates how long a G-code job will take. The file is read, cut down to the active layers by
 * GCodeLayerService and, for cartesian machines, optionally reshaped by a caller delegate before
 * GCodeDurationEstimator runs on it. Cartesian parameters start from the estimator's fallback
 * record, with GRBL feed and acceleration values replacing the fallback where present. Galvo
 * parameters are passed through unchanged. A blank or missing path gives null instead of an
 * exception.
 */
using DorleLix.Modules.Shared.Features.Gcode;
using DorleLix.Modules.Shared.Services.Machine.Grbl;

namespace DorleLix.Modules.Shared.Services.GCode;

public sealed class GCodeTimingService
{
    private readonly GCodeLayerService _gcodeLayerService;

    public GCodeTimingService(GCodeLayerService gcodeLayerService)
    {
        _gcodeLayerService = gcodeLayerService;
    }

    /// <summary>
    /// prepareContent runs after layer filtering, so it only sees visible layers.
    /// useHeadMotionFillingTiming becomes StopAtFillingDirectionChanges.
    /// limitAccelerationToFallback caps each GRBL acceleration at the fallback value.
    /// </summary>
    public TimeSpan? EstimateCartesianFromFile(
        string gcodePath,
        IReadOnlyList<GCodeLayerParameterSummary> activeLayers,
        GrblSettingsSnapshot? grblSettings = null,
        Func<string, string>? prepareContent = null,
        bool limitAccelerationToFallback = false,
        bool useHeadMotionFillingTiming = false)
    {
        if (string.IsNullOrWhiteSpace(gcodePath) || !File.Exists(gcodePath))
        {
            return null;
        }

        string content = File.ReadAllText(gcodePath);
        content = _gcodeLayerService.FilterGcodeContentByVisibleLayers(content, activeLayers);
        if (prepareContent is not null)
        {
            content = prepareContent(content);
        }

        return GCodeDurationEstimator.EstimateCartesian(
            content,
            CreateCartesianTimingParameters(
                grblSettings,
                limitAccelerationToFallback,
                useHeadMotionFillingTiming));
    }

    private static CartesianTimingParameters CreateCartesianTimingParameters(
        GrblSettingsSnapshot? grblSettings,
        bool limitAccelerationToFallback,
        bool useHeadMotionFillingTiming)
    {
        var fallback = GCodeDurationEstimator.CartesianFallbackTimingParameters;

        // The "with" expression copies the fallback record and overrides only the listed members.
        // A null GRBL feed keeps the fallback feed.
        return fallback with
        {
            MaximumFeedXMmPerMinute = grblSettings?.MaxRateXMmPerMinute ?? fallback.MaximumFeedXMmPerMinute,
            MaximumFeedYMmPerMinute = grblSettings?.MaxRateYMmPerMinute ?? fallback.MaximumFeedYMmPerMinute,
            MaximumFeedZMmPerMinute = grblSettings?.MaxRateZMmPerMinute ?? fallback.MaximumFeedZMmPerMinute,
            UseAxisAcceleration = fallback.UseAxisAcceleration,
            StopAtFillingDirectionChanges = useHeadMotionFillingTiming,
            XAccelerationMmPerMinuteSquared = EffectiveAcceleration(
                grblSettings?.AccelerationXMmPerSecondSquared,
                fallback.XAccelerationMmPerMinuteSquared,
                limitAccelerationToFallback),
            YAccelerationMmPerMinuteSquared = EffectiveAcceleration(
                grblSettings?.AccelerationYMmPerSecondSquared,
                fallback.YAccelerationMmPerMinuteSquared,
                limitAccelerationToFallback),
            ZAccelerationMmPerMinuteSquared = EffectiveAcceleration(
                grblSettings?.AccelerationZMmPerSecondSquared,
                fallback.ZAccelerationMmPerMinuteSquared,
                limitAccelerationToFallback)
        };
    }

    /// <summary>
    /// GRBL accelerations are in mm/s² and the estimator uses mm/min², so they are multiplied by
    /// 3600. For example, 500 mm/s² becomes 1,800,000. Null, zero or negative input falls back.
    /// </summary>
    private static double EffectiveAcceleration(
        double? accelerationMmPerSecondSquared,
        double fallbackAccelerationMmPerMinuteSquared,
        bool limitAccelerationToFallback)
    {
        double grblAcceleration = accelerationMmPerSecondSquared is > 0
            ? accelerationMmPerSecondSquared.Value * 60 * 60
            : fallbackAccelerationMmPerMinuteSquared;

        // For example, with the cap on and a fallback of 1,000,000, a GRBL value of 1,800,000 is
        // reduced to 1,000,000.
        return limitAccelerationToFallback
            ? Math.Min(grblAcceleration, fallbackAccelerationMmPerMinuteSquared)
            : grblAcceleration;
    }

    /// <summary>
    /// Same file and layer handling as the cartesian path, but with no prepareContent step.
    /// </summary>
    public TimeSpan? EstimateGalvoFromFile(
        string gcodePath,
        IReadOnlyList<GCodeLayerParameterSummary> activeLayers,
        GalvoTimingParameters parameters)
    {
        if (string.IsNullOrWhiteSpace(gcodePath) || !File.Exists(gcodePath))
        {
            return null;
        }

        string content = File.ReadAllText(gcodePath);
        content = _gcodeLayerService.FilterGcodeContentByVisibleLayers(content, activeLayers);
        return GCodeDurationEstimator.EstimateGalvo(content, parameters);
    }
}
