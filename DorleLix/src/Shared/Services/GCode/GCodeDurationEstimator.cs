using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace DorleLix.Modules.Shared.Services.GCode;

/// <summary>
/// Estimador conservador de tempo para o G-code gerado pelo TelraVik.
/// Suporta movimentos cartesianos e movimentos galvo, incluindo os delays de
/// liga/desliga do laser e o tempo morto de cada polilinha vetorial.
/// </summary>
public static class GCodeDurationEstimator
{
    /// <summary>
    /// Parâmetros cartesianos de referência, com feed máximo por eixo e
    /// aceleração por eixo habilitada.
    /// </summary>
    public static CartesianTimingParameters CartesianFallbackTimingParameters { get; } = new()
    {
        MaximumFeedXMmPerMinute = 10_000d,
        MaximumFeedYMmPerMinute = 10_000d,
        MaximumFeedZMmPerMinute = 10_000d,
        UseAxisAcceleration = true
    };

    /// <summary>
    /// Accepts an axis letter, optional spaces, then a number with a dot or comma decimal in forms
    /// like "5", "5.", ".5" or "-1,25". Letters are matched in either case and upper-cased in
    /// ParseWords.
    /// </summary>
    private static readonly Regex WordRegex = new(
        @"(?<letter>[A-Z])\s*(?<value>[-+]?(?:\d+(?:[.,]\d*)?|[.,]\d+))",
        RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    /// <summary>
    /// The unit is optional. A "%" unit is rejected later in ExtractLayerSpeed, because a
    /// percentage is not an absolute speed.
    /// </summary>
    private static readonly Regex LayerSpeedRegex = new(
        @"Velocidade:\s*(?<speed>\d+(?:[.,]\d+)?)\s*(?<unit>mm/s|%)?",
        RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    private const string LayerHeaderPrefix = ";***** Nome Camada:";
    private const string LayerModePrefix = "Modo:";
    private const string FillingModeText = "Preenchimento";

    /// <summary>
    /// Comprimento máximo, em mm, de cada polilinha em que um segmento marcado
    /// é subdividido no cálculo do tempo morto.
    /// </summary>
    private const double GalvoMaximumSegmentLengthMm = 0.5;

    /// <summary>
    /// Estima o tempo de um programa para máquina cartesiana com feeds padrão.
    /// </summary>
    /// <param name="gcode">G-code completo.</param>
    /// <param name="defaultFeedMmPerMinute">Feed inicial antes de qualquer F.</param>
    /// <param name="rapidFeedMmPerMinute">Feed usado por G0.</param>
    /// <returns>Tempo estimado, ou null se não houver movimento.</returns>
    public static TimeSpan? EstimateCartesian(
        string? gcode,
        double defaultFeedMmPerMinute = 1_000d,
        double rapidFeedMmPerMinute = 5_000d)
    {
        // Only the two feeds are set, so the per-axis limits and filling options keep the defaults
        // of CartesianTimingParameters.
        return EstimateCartesian(
            gcode,
            new CartesianTimingParameters
            {
                DefaultFeedMmPerMinute = defaultFeedMmPerMinute,
                RapidFeedMmPerMinute = rapidFeedMmPerMinute
            });
    }

    /// <summary>
    /// Estima o tempo de um programa cartesiano com parâmetros específicos da máquina.
    /// </summary>
    public static TimeSpan? EstimateCartesian(
        string? gcode,
        CartesianTimingParameters parameters)
    {
        if (string.IsNullOrWhiteSpace(gcode))
            return null;

        parameters ??= new CartesianTimingParameters();

        double x = 0d;
        double y = 0d;
        double z = 0d;
        // Feeds are floored at 0.001 mm/min so that every distance-over-feed division stays
        // finite.
        double feedMmPerMinute = NormalizeFeed(parameters.DefaultFeedMmPerMinute);
        // One instance lasts the whole program and is never reset by layer headers, so axis
        // velocity carries from line to line.
        var axisMotion = new CartesianAxisMotion();
        double unitScale = 1d;
        double totalSeconds = 0d;
        double delayTotalSeconds = 0d;
        var fillingMotion = new CartesianFillingMotion();
        // Modal motion starts as G1, so coordinates before any G0–G3 are timed at the feed rate.
        int activeCoordinateMode = 1;
        bool absoluteMode = true;
        bool hasMotion = false;
        bool inFillingLayer = false;
        bool useAxisAcceleration = parameters.UseAxisAcceleration;

        foreach (string rawLine in SplitLines(gcode))
        {
            string line = rawLine.Trim();
            if (line.StartsWith(LayerHeaderPrefix, StringComparison.Ordinal))
            {
                // A new layer closes any pending filling group so that its time is counted.
                // Filling then follows the header's "Modo:" text, or stays off until a line carries one.
                delayTotalSeconds += fillingMotion.Complete(parameters);
                TryDetectFillingLayer(rawLine, out inFillingLayer);
                useAxisAcceleration = parameters.UseAxisAcceleration && !inFillingLayer;
                continue;
            }

            // This runs on the raw line because the mode text sits inside a comment. Any "Modo:"
            // other than the filling text turns filling off. Inside filling layers, per-axis
            // acceleration is disabled because the group model handles the dynamics.
            if (TryDetectFillingLayer(rawLine, out bool isFillingLayer))
            {
                inFillingLayer = isFillingLayer;
                useAxisAcceleration = parameters.UseAxisAcceleration && !inFillingLayer;
            }

            string clean = RemoveComments(rawLine);
            if (string.IsNullOrWhiteSpace(clean))
                continue;

            List<GCodeWord> words = ParseWords(clean);
            if (words.Count == 0)
                continue;

            List<int> gCodes = words
                .Where(word => word.Letter == 'G')
                .Select(word => (int)Math.Round(word.Value))
                .ToList();

            // G21 is tested after G20, and G91 after G90, so when both codes share a line,
            // millimetres and relative mode win.
            if (gCodes.Contains(20)) unitScale = 25.4d;
            if (gCodes.Contains(21)) unitScale = 1d;
            if (gCodes.Contains(90)) absoluteMode = true;
            if (gCodes.Contains(91)) absoluteMode = false;

            if (gCodes.Contains(4))
            {
                // S is preferred. P is added as seconds too, without any conversion. A dwell line
                // is never treated as motion.
                double? delay = LastValue(words, 'S') ?? LastValue(words, 'P');
                if (delay is > 0)
                    totalSeconds += delay.Value;
                continue;
            }

            // The last G0–G3 on the line wins, and it persists on later lines that carry only
            // coordinates.
            int activeMotion = gCodes.LastOrDefault(code => code is >= 0 and <= 3, -1);
            if (activeMotion >= 0)
                activeCoordinateMode = activeMotion;

            double? feed = LastValue(words, 'F');
            // F is scaled like the coordinates, so inch/min becomes mm/min. A zero or missing F
            // keeps the previous feed.
            if (feed is > 0)
                feedMmPerMinute = NormalizeFeed(feed.Value * unitScale);

            double? wordX = LastValue(words, 'X');
            double? wordY = LastValue(words, 'Y');
            // A is taken as Z only when no Z word is present.
            double? wordZ = LastValue(words, 'Z') ?? LastValue(words, 'A');

            // Unit, mode, motion and feed changes above still apply to lines that have no axis
            // words.
            if (wordX is null && wordY is null && wordZ is null)
                continue;

            double targetX = ResolveCoordinate(x, wordX, absoluteMode, unitScale);
            double targetY = ResolveCoordinate(y, wordY, absoluteMode, unitScale);
            double targetZ = ResolveCoordinate(z, wordZ, absoluteMode, unitScale);

            double distance;
            if (activeCoordinateMode is 2 or 3)
            {
                double centerOffsetX = (LastValue(words, 'I') ?? 0d) * unitScale;
                double centerOffsetY = (LastValue(words, 'J') ?? 0d) * unitScale;
                bool useXzPlane = wordY is null && wordZ is not null;
                double arcStartSecond = useXzPlane ? z : y;
                double arcEndSecond = useXzPlane ? targetZ : targetY;
                double helicalDelta = useXzPlane ? targetY - y : targetZ - z;
                double circularLength = CalculateArcLength(
                    x, arcStartSecond, targetX, arcEndSecond, centerOffsetX, centerOffsetY, activeCoordinateMode == 2);
                // Example: a quarter circle of radius 10 is 15.708 mm long. With 5 mm of helical
                // travel the length is sqrt(15.708² + 5²) ≈ 16.49 mm.
                distance = Math.Sqrt(circularLength * circularLength + helicalDelta * helicalDelta);
            }
            else
            {
                distance = Distance3D(x, y, z, targetX, targetY, targetZ);
            }

            // G0 ignores F and always uses the rapid feed.
            double movementFeed = activeCoordinateMode == 0
                ? NormalizeFeed(parameters.RapidFeedMmPerMinute)
                : feedMmPerMinute;

            if (distance > 0)
            {
                // Only G0/G1 moves join a filling group. Arcs and moves outside filling close the
                // pending group first, so its time is not lost.
                if (inFillingLayer && parameters.StopAtFillingDirectionChanges && activeCoordinateMode is 0 or 1)
                {
                    delayTotalSeconds += fillingMotion.Add(
                        targetX - x,
                        targetY - y,
                        targetZ - z,
                        movementFeed,
                        parameters);
                }
                else
                {
                    delayTotalSeconds += fillingMotion.Complete(parameters);

                    // Arcs never use the acceleration model. They are timed at the feed after it
                    // is capped by the per-axis limits.
                    totalSeconds += useAxisAcceleration && activeCoordinateMode is 0 or 1
                        ? EstimateAxisAcceleratedLinearMotionSeconds(
                            targetX - x,
                            targetY - y,
                            targetZ - z,
                            movementFeed,
                            parameters,
                            axisMotion)
                        : distance / LimitFeedByAxisRates(
                            movementFeed,
                            targetX - x,
                            targetY - y,
                            targetZ - z,
                            distance,
                            parameters) * 60d;
                }

                hasMotion = true;
            }

            // The position advances even for zero-length moves.
            x = targetX;
            y = targetY;
            z = targetZ;
        }

        delayTotalSeconds += fillingMotion.Complete(parameters);
        totalSeconds += delayTotalSeconds;
        // Null is returned only when nothing moved and no dwell or group time was added.
        return hasMotion || totalSeconds > 0d ? TimeSpan.FromSeconds(totalSeconds) : null;
    }

    private static double EstimateAxisAcceleratedLinearMotionSeconds(
        double deltaX,
        double deltaY,
        double deltaZ,
        double feedMmPerMinute,
        CartesianTimingParameters parameters,
        CartesianAxisMotion axisMotion)
    {
        double seconds = 0d;
        // Each axis is timed separately and the times are added, as if the axes moved one after
        // another.
        seconds += EstimateAxisMotionSeconds(
            deltaX,
            LimitAxisFeed(feedMmPerMinute, parameters.MaximumFeedXMmPerMinute),
            parameters.XAccelerationMmPerMinuteSquared,
            ref axisMotion.XVelocityMmPerMinute,
            ref axisMotion.XDirection);
        seconds += EstimateAxisMotionSeconds(
            deltaY,
            LimitAxisFeed(feedMmPerMinute, parameters.MaximumFeedYMmPerMinute),
            parameters.YAccelerationMmPerMinuteSquared,
            ref axisMotion.YVelocityMmPerMinute,
            ref axisMotion.YDirection);
        seconds += EstimateAxisMotionSeconds(
            deltaZ,
            LimitAxisFeed(feedMmPerMinute, parameters.MaximumFeedZMmPerMinute),
            parameters.ZAccelerationMmPerMinuteSquared,
            ref axisMotion.ZVelocityMmPerMinute,
            ref axisMotion.ZDirection);
        return seconds;
    }

    private static double EstimateAxisMotionSeconds(
        double delta,
        double feedMmPerMinute,
        double accelerationMmPerMinuteSquared,
        ref double currentVelocityMmPerMinute,
        ref int currentDirection)
    {
        int direction = Math.Sign(delta);
        if (direction == 0)
        {
            currentVelocityMmPerMinute = 0d;
            currentDirection = 0;
            return 0d;
        }

        // A reversal restarts from rest. A move in the same direction continues from the velocity
        // reached by the previous move.
        if (direction != currentDirection)
            currentVelocityMmPerMinute = 0d;

        currentDirection = direction;
        double distanceMm = Math.Abs(delta);
        // v = sqrt(v0² + 2·a·d). Example: v0 = 0, a = 360000 mm/min², d = 1 mm gives about 848.5
        // mm/min. Against a 6000 feed, the move takes 1 / 848.5 · 60 ≈ 0.071 s. The whole distance
        // is timed at this exit velocity.
        double availableVelocity = Math.Sqrt(
            currentVelocityMmPerMinute * currentVelocityMmPerMinute +
            2d * Math.Max(accelerationMmPerMinuteSquared, 0.001d) * distanceMm);
        double exitVelocity = Math.Min(availableVelocity, feedMmPerMinute);
        if (exitVelocity <= 0d)
            return 0d;

        currentVelocityMmPerMinute = exitVelocity;
        return distanceMm / exitVelocity * 60d;
    }

    private static double NormalizeFeed(double feedMmPerMinute)
    {
        return Math.Max(feedMmPerMinute, 0.001d);
    }

    private static bool TryDetectFillingLayer(string line, out bool isFillingLayer)
    {
        int modeIndex = line.IndexOf(LayerModePrefix, StringComparison.OrdinalIgnoreCase);
        if (modeIndex < 0)
        {
            isFillingLayer = false;
            return false;
        }

        // Only text after "Modo:" is searched, so "Preenchimento" elsewhere on the line is
        // ignored.
        isFillingLayer = line[modeIndex..].IndexOf(
            FillingModeText,
            StringComparison.OrdinalIgnoreCase) >= 0;
        return true;
    }

    /// <summary>
    /// Aplica o limite de todos os eixos movimentados: cada eixo controla apenas a
    /// componente linear dele, mas compartilha o mesmo percurso temporal do segmento.
    /// </summary>
    /// <param name="feedMmPerMinute">Feed G1 solicitado após conversão mm/min.</param>
    /// <param name="deltaX">Deslocamento do segmento no eixo X, em mm.</param>
    /// <param name="deltaY">Deslocamento do segmento no eixo Y, em mm.</param>
    /// <param name="deltaZ">Deslocamento do segmento no eixo Z, em mm.</param>
    /// <param name="distanceMm">Distância vetorial total do segmento, em mm.</param>
    /// <param name="parameters">Feeds máximos por eixo, em mm/min.</param>
    /// <returns>Maior feed compatível com todos os eixos.</returns>
    private static double LimitFeedByAxisRates(
        double feedMmPerMinute,
        double deltaX,
        double deltaY,
        double deltaZ,
        double distanceMm,
        CartesianTimingParameters parameters)
    {
        double limited = feedMmPerMinute;
        limited = LimitVectorFeedForAxis(limited, deltaX, distanceMm, parameters.MaximumFeedXMmPerMinute);
        limited = LimitVectorFeedForAxis(limited, deltaY, distanceMm, parameters.MaximumFeedYMmPerMinute);
        limited = LimitVectorFeedForAxis(limited, deltaZ, distanceMm, parameters.MaximumFeedZMmPerMinute);
        return Math.Max(limited, 0.001d);
    }

    /// <summary>
    /// Converte o feed vetorial solicitado no feed máximo admissível de um eixo.
    /// </summary>
    /// <param name="feedMmPerMinute">Feed G1 solicitado.</param>
    /// <param name="axisDelta">Deslocamento desse eixo, em mm.</param>
    /// <param name="distanceMm">Distância vetorial total, em mm.</param>
    /// <param name="axisMaximumFeedMmPerMinute">Feed máximo do eixo, em mm/min.</param>
    /// <returns>Feed resultante para esse eixo.</returns>
    private static double LimitVectorFeedForAxis(
        double feedMmPerMinute,
        double axisDelta,
        double distanceMm,
        double axisMaximumFeedMmPerMinute)
    {
        // A non-positive or infinite maximum means the axis has no limit. An axis that does not
        // move imposes no limit.
        if (axisMaximumFeedMmPerMinute <= 0d ||
            double.IsInfinity(axisMaximumFeedMmPerMinute) ||
            Math.Abs(axisDelta) <= 0d ||
            distanceMm <= 0d)
        {
            return feedMmPerMinute;
        }

        // The axis moves at feed·|delta|/distance, so the feed is capped at max·distance/|delta|.
        // Example: deltas 3 and 4 on a 5 mm move with both axes at 6000 give X 10000 and Y 7500,
        // so the feed becomes 7500.
        return Math.Min(
            feedMmPerMinute,
            axisMaximumFeedMmPerMinute * distanceMm / Math.Abs(axisDelta));
    }

    /// <summary>
    /// Limita um feed já medido ao máximo conhecido de um eixo.
    /// </summary>
    /// <param name="feedMmPerMinute">Feed combinado do deslocamento.</param>
    /// <param name="axisMaximumFeedMmPerMinute">Feed máximo do eixo, em mm/min.</param>
    /// <returns>Menor entre o feed do movimento e o máximo do eixo.</returns>
    private static double LimitAxisFeed(
        double feedMmPerMinute,
        double axisMaximumFeedMmPerMinute)
    {
        return axisMaximumFeedMmPerMinute > 0d && !double.IsInfinity(axisMaximumFeedMmPerMinute)
            ? Math.Min(feedMmPerMinute, axisMaximumFeedMmPerMinute)
            : feedMmPerMinute;
    }

    /// <summary>
    /// Estima o tempo do programa G do laser galvo usando parâmetros explícitos.
    /// O modelo considera deslocamentos com laser desligado, deslocamentos marcados
    /// (M3/M4 com potência S maior que zero), suas velocidades, os delays de liga e
    /// desliga do laser, o delay de cada polilinha de até 0,5 mm e o delay de fim de camada.
    /// </summary>
    /// <param name="gcode">G-code completo da camada/programa galvanômetro.</param>
    /// <param name="parameters">
    /// Parâmetros da máquina. Quando null, usa os padrões de <see cref="GalvoTimingParameters"/>.
    /// </param>
    /// <returns>Tempo estimado pela leitura do G-code e parâmetros fornecidos, ou null se não houver movimento.</returns>
    public static TimeSpan? EstimateGalvo(string? gcode, GalvoTimingParameters? parameters = null)
    {
        if (string.IsNullOrWhiteSpace(gcode))
            return null;

        parameters ??= new GalvoTimingParameters();

        double unitScale = 1d;
        double markActiveSpeed = Math.Max(parameters.DefaultMarkSpeedMmPerSecond, 0.001d);
        double markSpeed = markActiveSpeed;
        double travelSpeed = Math.Max(parameters.TravelSpeedMmPerSecond, 0.001d);
        double totalSeconds = 0d;
        double currentX = 0d;
        double currentY = 0d;
        bool hasCurrentPoint = false;
        bool hasMotion = false;
        bool hasAnyMotion = false;
        bool laserPowerEnabled = false;
        bool previousSegmentMarked = false;
        double currentLaserPower = 0d;

        foreach (string rawLine in SplitLines(gcode))
        {
            string upperTrimmed = rawLine.Trim();
            if (upperTrimmed.StartsWith(LayerHeaderPrefix, StringComparison.Ordinal))
            {
                // The previous layer is closed before the state is reset, so its end delay and any
                // pending laser-off delay are counted.
                FinishGalvoLayer(parameters, hasMotion, previousSegmentMarked, ref totalSeconds);

                // Camada nova: aceitar a velocidade informada no cabeçalho, quando presente,
                // ou restaurar o fallback adequado quando o cabeçalho não a informar.
                double? layerSpeed = ExtractLayerSpeed(rawLine);
                // A header without a usable speed restores the default instead of keeping the
                // previous layer's speed.
                markSpeed = layerSpeed ?? Math.Max(parameters.DefaultMarkSpeedMmPerSecond, 0.001d);
                // The first move of each layer only sets the position and is not timed.
                currentX = 0d;
                currentY = 0d;
                hasCurrentPoint = false;
                hasMotion = false;
                laserPowerEnabled = false;
                previousSegmentMarked = false;
                currentLaserPower = 0d;
                continue;
            }

            // O comentário do gerador pode atualizar a velocidade em qualquer bloco da camada.
            double? inlineCommentSpeed = ExtractLayerSpeed(rawLine);
            // Any line with an absolute "Velocidade:" changes the marking speed from then on.
            if (inlineCommentSpeed is > 0)
                markSpeed = inlineCommentSpeed.Value;

            string clean = RemoveComments(rawLine);
            if (string.IsNullOrWhiteSpace(clean))
                continue;

            List<GCodeWord> words = ParseWords(clean);
            if (words.Count == 0)
                continue;

            List<int> gCodes = words
                .Where(word => word.Letter == 'G')
                .Select(word => (int)Math.Round(word.Value))
                .ToList();

            List<int> mCodes = words
                .Where(word => word.Letter == 'M')
                .Select(word => (int)Math.Round(word.Value))
                .ToList();

            if (gCodes.Contains(20))
                unitScale = 25.4d;
            if (gCodes.Contains(21))
                unitScale = 1d;

            // M3/M4 enable the laser and M5 disables it. When several appear on one line, the last
            // one wins.
            foreach (int mCode in mCodes)
            {
                if (mCode is 3 or 4)
                    laserPowerEnabled = true;
                else if (mCode == 5)
                    laserPowerEnabled = false;
            }

            // S persists across lines. A power of 0 counts as travel even while M3/M4 is active.
            if (LastValue(words, 'S') is { } powerWord)
                currentLaserPower = powerWord;

            double? wordX = LastValue(words, 'X');
            double? wordY = LastValue(words, 'Y');

            if (wordX is null && wordY is null)
                continue;

            // Coordinates are always taken as absolute. A missing axis keeps its current value,
            // and the division cancels the scaling.
            double targetX = (wordX ?? currentX / unitScale) * unitScale;
            double targetY = (wordY ?? currentY / unitScale) * unitScale;

            if (!hasCurrentPoint)
            {
                currentX = targetX;
                currentY = targetY;
                // Timing starts only once both X and Y are known. Until then each move just
                // updates the position.
                hasCurrentPoint = wordX is not null && wordY is not null;
                continue;
            }

            double distance = Math.Sqrt(Math.Pow(targetX - currentX, 2d) + Math.Pow(targetY - currentY, 2d));
            bool currentSegmentMarked = laserPowerEnabled && currentLaserPower > 0d;

            // Zero-length moves leave the marked/unmarked state unchanged, so they do not trigger
            // on or off delays.
            if (distance <= 0)
                continue;

            // Segmentos marcados são subdivididos em polilinhas de no máximo 0,5 mm.
            if (currentSegmentMarked)
            {
                // The laser-on delay is charged once at the start of each run of marked segments.
                if (!previousSegmentMarked)
                    totalSeconds += MicrosecondsToSeconds(parameters.LaserOnDelayMicroseconds);

                // Example: 1.2 mm at 50 mm/s takes 0.024 s. ceil(1.2 / 0.5) = 3 polylines, so
                // three polygon delays are added.
                int polylineCount = Math.Max(1, (int)Math.Ceiling(distance / GalvoMaximumSegmentLengthMm));
                totalSeconds += distance / Math.Max(markSpeed, 0.001d);
                totalSeconds += polylineCount * MicrosecondsToSeconds(parameters.PolygonDelayMicroseconds);
                hasMotion = true;
            }
            else
            {
                // The laser-off delay is charged when a marked run ends.
                if (previousSegmentMarked)
                    totalSeconds += MicrosecondsToSeconds(parameters.LaserOffDelayMicroseconds);

                totalSeconds += distance / travelSpeed;
                hasMotion = true;
            }

            hasAnyMotion = true;
            previousSegmentMarked = currentSegmentMarked;
            currentX = targetX;
            currentY = targetY;
        }

        FinishGalvoLayer(parameters, hasMotion, previousSegmentMarked, ref totalSeconds);
        // The end delay depends on per-layer motion. The null result depends on motion anywhere in
        // the program.
        return hasAnyMotion ? TimeSpan.FromSeconds(totalSeconds) : null;
    }

    /// <summary>
    /// Encerra a camada: aplica o delay de desligamento quando o último segmento
    /// foi marcado e o tempo fixo de fim.
    /// </summary>
    private static void FinishGalvoLayer(
        GalvoTimingParameters parameters,
        bool hasLayerMotion,
        bool previousSegmentMarked,
        ref double totalSeconds)
    {
        // Layers with no timed movement get no end delay.
        if (!hasLayerMotion)
            return;

        if (previousSegmentMarked)
            totalSeconds += MicrosecondsToSeconds(parameters.LaserOffDelayMicroseconds);

        totalSeconds += MicrosecondsToSeconds(parameters.EndDelayMicroseconds);
    }

    /// <summary>
    /// Extrai a velocidade de marcação do comentário gerado pelo TelraVik.
    /// Exemplo: ";***** Nome Camada: Camada 1 / Modo: Preenchimento / Velocidade: 50 mm/s".
    /// Valores em percentual são ignorados.
    /// </summary>
    private static double? ExtractLayerSpeed(string line)
    {
        Match match = LayerSpeedRegex.Match(line);
        if (!match.Success)
            return null;

        string unit = match.Groups["unit"].Value;
        if (string.Equals(unit, "%", StringComparison.Ordinal))
            return null;

        return TryParseNumber(match.Groups["speed"].Value, out double speed) && speed > 0
            ? speed
            : null;
    }

    private static double ResolveCoordinate(
        double current,
        double? word,
        bool absolute,
        double unitScale)
    {
        if (word is null)
            return current;

        double scaled = word.Value * unitScale;
        return absolute ? scaled : current + scaled;
    }

    private static double CalculateArcLength(
        double startX,
        double startY,
        double endX,
        double endY,
        double centerOffsetX,
        double centerOffsetY,
        bool clockwise)
    {
        double centerX = startX + centerOffsetX;
        double centerY = startY + centerOffsetY;
        double radius = Math.Sqrt(Math.Pow(startX - centerX, 2d) + Math.Pow(startY - centerY, 2d));

        // A zero radius falls back to the straight chord.
        if (radius <= 1e-6)
            return Math.Sqrt(Math.Pow(endX - startX, 2d) + Math.Pow(endY - startY, 2d));

        double startAngle = Math.Atan2(startY - centerY, startX - centerX);
        double endAngle = Math.Atan2(endY - centerY, endX - centerX);
        // Clockwise arcs measure the angle from start to end the opposite way.
        double arcAngle = clockwise ? startAngle - endAngle : endAngle - startAngle;

        // The angle is normalised into [0, 2π).
        while (arcAngle < 0d)
            arcAngle += Math.PI * 2d;
        while (arcAngle >= Math.PI * 2d)
            arcAngle -= Math.PI * 2d;

        // Coincident start and end points mean a full circle. Example: radius 5 gives 2π·5 ≈ 31.42
        // mm.
        if (arcAngle < 1e-6 && Distance3D(startX, startY, 0d, endX, endY, 0d) < 1e-6)
            arcAngle = Math.PI * 2d;

        return radius * arcAngle;
    }

    private static double Distance3D(
        double x1,
        double y1,
        double z1,
        double x2,
        double y2,
        double z2)
    {
        return Math.Sqrt(
            Math.Pow(x2 - x1, 2d) +
            Math.Pow(y2 - y1, 2d) +
            Math.Pow(z2 - z1, 2d));
    }

    private static List<GCodeWord> ParseWords(string line)
    {
        var words = new List<GCodeWord>();
        foreach (Match match in WordRegex.Matches(line))
        {
            if (!TryParseNumber(match.Groups["value"].Value, out double value))
                continue;

            words.Add(new GCodeWord(char.ToUpperInvariant(match.Groups["letter"].Value[0]), value));
        }

        return words;
    }

    private static double? LastValue(IReadOnlyList<GCodeWord> words, char letter)
    {
        // When a letter repeats on a line, the last occurrence wins.
        for (int i = words.Count - 1; i >= 0; i--)
        {
            if (words[i].Letter == letter)
                return words[i].Value;
        }

        return null;
    }

    private static string RemoveComments(string line)
    {
        int semicolon = line.IndexOf(';');
        if (semicolon >= 0)
            line = line[..semicolon];

        // Semicolon comments are cut first, then parenthesised comments are removed.
        return Regex.Replace(line, @"\([^)]*\)", string.Empty).Trim();
    }

    private static IEnumerable<string> SplitLines(string value)
    {
        return value.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n');
    }

    private static bool TryParseNumber(string value, out double result)
    {
        // A decimal comma is accepted by turning it into a dot before an invariant-culture parse.
        return double.TryParse(value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out result);
    }

    private static double MicrosecondsToSeconds(double value)
    {
        // Negative delays count as zero.
        return Math.Max(0d, value) / 1_000_000d;
    }

    /// <summary>
    /// Modelo dinâmico de movimentos curtos em preenchimento: a velocidade parte de
    /// zero, pode subir até a velocidade de destino e retorna a zero quando a direção
    /// inverte, quando o G-code deixa o preenchimento ou quando a camada termina.
    /// </summary>
    private sealed class CartesianFillingMotion
    {
        /// <summary>
        /// Extensão acumulada do grupo atual, em mm.
        /// </summary>
        private double _distanceMm;

        /// <summary>
        /// Delta de X acumulado no grupo atual, em mm.
        /// </summary>
        private double _deltaX;

        /// <summary>
        /// Delta de Y acumulado no grupo atual, em mm.
        /// </summary>
        private double _deltaY;

        /// <summary>
        /// Delta de Z acumulado no grupo atual, em mm.
        /// </summary>
        private double _deltaZ;

        /// <summary>
        /// Velocidade vetorial máxima admissível do grupo atual, em mm/min.
        /// </summary>
        private double _feedMmPerMinute;

        /// <summary>
        /// Delta X do movimento anterior, para detectar reversão pelo produto escalar.
        /// </summary>
        private double _lastDeltaX;

        /// <summary>
        /// Delta Y do movimento anterior, para detectar reversão pelo produto escalar.
        /// </summary>
        private double _lastDeltaY;

        /// <summary>
        /// Delta Z do movimento anterior, para detectar reversão pelo produto escalar.
        /// </summary>
        private double _lastDeltaZ;

        /// <summary>
        /// Adiciona um movimento linear ao grupo curto atual do preenchimento.
        /// </summary>
        /// <param name="deltaX">Variações no eixo X, em mm.</param>
        /// <param name="deltaY">Variações no eixo Y, em mm.</param>
        /// <param name="deltaZ">Variações no eixo Z, em mm.</param>
        /// <param name="feedMmPerMinute">Feed ativo no G-code, em mm/min.</param>
        /// <param name="parameters">Feeds e acelerações máximas por eixo.</param>
        /// <returns>Tempo dos grupos fechados por reversão, em segundos.</returns>
        public double Add(
            double deltaX,
            double deltaY,
            double deltaZ,
            double feedMmPerMinute,
            CartesianTimingParameters parameters)
        {
            double segmentDistance = Math.Sqrt(
                deltaX * deltaX + deltaY * deltaY + deltaZ * deltaZ);
            double segmentFeed = LimitFeedByAxisRates(
                feedMmPerMinute,
                deltaX,
                deltaY,
                deltaZ,
                segmentDistance,
                parameters);

            double closedDelaySeconds = 0d;
            // A zero or negative dot product means a turn of 90° or more. That closes the current
            // group before this segment starts a new one. The distance check keeps the first
            // segment of a group from being compared with the reset zero deltas.
            if (_distanceMm > 0d && DirectionChanged(deltaX, deltaY, deltaZ))
                closedDelaySeconds = Complete(parameters);

            // A velocidade de um grupo é limitada pelo menor feed admissível de seus segmentos.
            if (_distanceMm == 0d)
                _feedMmPerMinute = segmentFeed;
            else
                _feedMmPerMinute = Math.Min(_feedMmPerMinute, segmentFeed);

            _distanceMm += segmentDistance;
            _deltaX += deltaX;
            _deltaY += deltaY;
            _deltaZ += deltaZ;
            _lastDeltaX = deltaX;
            _lastDeltaY = deltaY;
            _lastDeltaZ = deltaZ;
            return closedDelaySeconds;
        }

        /// <summary>
        /// Fecha o grupo atual, considerando aceleração a partir de zero e
        /// desaceleração até zero.
        /// </summary>
        /// <param name="parameters">Acelerações máximas por eixo.</param>
        /// <returns>Tempo do grupo concluído, em segundos.</returns>
        public double Complete(CartesianTimingParameters parameters)
        {
            if (_distanceMm <= 0d)
                return 0d;

            double acceleration = LimitAccelerationByMovedAxes(parameters);

            // Com distância L, v e a: tempo = 2 * raiz(L / a) se o teto não é
            // atingido; caso contrário = 2v / a + (L - v² / a) / v.
            double dynamicsDistance = _feedMmPerMinute * _feedMmPerMinute / acceleration;
            // Units are mm and mm/min. Example: feed 6000 and a = 360000 give a ramp distance of
            // 100 mm. L = 25 gives 2·sqrt(25 / 360000) ≈ 0.01667 min, or 1 s. L = 150 gives
            // 0.03333 + 50 / 6000 ≈ 0.04167 min, or 2.5 s.
            double durationMinutes = _distanceMm <= dynamicsDistance
                ? 2d * Math.Sqrt(_distanceMm / acceleration)
                : 2d * _feedMmPerMinute / acceleration +
                    (_distanceMm - dynamicsDistance) / _feedMmPerMinute;

            Reset();
            return durationMinutes * 60d;
        }

        /// <summary>
        /// Verifica se o próximo movimento forma ângulo de 90 graus ou mais com o anterior,
        /// o que deve iniciar novo grupo.
        /// </summary>
        /// <param name="deltaX">Delta X do próximo movimento, em mm.</param>
        /// <param name="deltaY">Delta Y do próximo movimento, em mm.</param>
        /// <param name="deltaZ">Delta Z do próximo movimento, em mm.</param>
        /// <returns>true quando a aceleração deve recomeçar.</returns>
        private bool DirectionChanged(double deltaX, double deltaY, double deltaZ)
        {
            double dotProduct = _lastDeltaX * deltaX + _lastDeltaY * deltaY + _lastDeltaZ * deltaZ;
            return dotProduct <= 0d;
        }

        /// <summary>
        /// Limita a aceleração pelo eixo mais exigente do grupo curto atual.
        /// </summary>
        /// <param name="parameters">Acelerações máximas por eixo.</param>
        /// <returns>Aceleração vetorial em mm/min² para o grupo.</returns>
        private double LimitAccelerationByMovedAxes(CartesianTimingParameters parameters)
        {
            double limitedAcceleration = double.PositiveInfinity;
            limitedAcceleration = LimitVectorAcceleration(
                limitedAcceleration,
                _deltaX,
                parameters.XAccelerationMmPerMinuteSquared);
            limitedAcceleration = LimitVectorAcceleration(
                limitedAcceleration,
                _deltaY,
                parameters.YAccelerationMmPerMinuteSquared);
            limitedAcceleration = LimitVectorAcceleration(
                limitedAcceleration,
                _deltaZ,
                parameters.ZAccelerationMmPerMinuteSquared);

            // A group that moved no axis leaves infinity. The 0.001 floor keeps the division in
            // Complete finite.
            return !double.IsInfinity(limitedAcceleration)
                ? Math.Max(limitedAcceleration, 0.001d)
                : 0.001d;
        }

        /// <summary>
        /// Converte a aceleração vetorial em limitação pelo deslocamento de um eixo.
        /// </summary>
        /// <param name="acceleration">Aceleração vetorial atual em mm/min².</param>
        /// <param name="axisDelta">Deslocamento do eixo no grupo, em mm.</param>
        /// <param name="axisAcceleration">Aceleração máxima do eixo, em mm/min².</param>
        /// <returns>A menor aceleração compatível com esse eixo.</returns>
        private double LimitVectorAcceleration(
            double acceleration,
            double axisDelta,
            double axisAcceleration)
        {
            if (Math.Abs(axisDelta) <= 0d)
                return acceleration;

            // This mirrors the feed limit. The axis sees acceleration·|delta|/distance, so the
            // group acceleration is capped at axisMax·distance/|delta|.
            return Math.Min(
                acceleration,
                Math.Max(axisAcceleration, 0.001d) * _distanceMm / Math.Abs(axisDelta));
        }

        /// <summary>
        /// Zera estado interno depois de fechar um grupo curto.
        /// </summary>
        private void Reset()
        {
            _distanceMm = 0d;
            _deltaX = 0d;
            _deltaY = 0d;
            _deltaZ = 0d;
            _feedMmPerMinute = 0d;
            _lastDeltaX = 0d;
            _lastDeltaY = 0d;
            _lastDeltaZ = 0d;
        }
    }

    private readonly record struct GCodeWord(char Letter, double Value);

    private sealed class CartesianAxisMotion
    {
        public double XVelocityMmPerMinute;
        public double YVelocityMmPerMinute;
        public double ZVelocityMmPerMinute;
        public int XDirection;
        public int YDirection;
        public int ZDirection;
    }
}
