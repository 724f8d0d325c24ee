namespace DorleLix.Modules.Galvo.Calibration;

/// <summary>
/// The plate the calibration itself uses — so the galvo, recording it, speaks *this*
/// geometry: 220 × 202 mm, with notches at two corners on one long side, and the drawing's
/// (0,0) a small constant away from the notch axis.
/// </summary>
/// <remarks>
/// <para>
/// Only the plate matters for galvo calibration. The scan also has to know the *template*
/// — the production plate's target layout — to tell the targets apart, and so a prototype
/// with a different layout could mislabel. That concern is gone here: records carry their
/// own slot addresses, the calibration never consults the template to identify its slots,
/// and <see cref="ScanDetection.IsLargerThanPattern"/> guards the one thing that still did.
/// </para>
/// </remarks>
public static class ProductionPlate
{
    // ---- Dimensions (mm) -------------------------------------------------

    /// <summary>Calibration plate: 220 mm wide (X).</summary>
    public const double CalibrationPlateWidthMm = 220.0;
    /// <summary>Calibration plate: 202 mm tall (Y), so the axis runs from Y = −101 to +101.</summary>
    public const double CalibrationPlateHeightMm = 202.0;
    /// <summary>
    /// The pin edge is 96.918 mm from the production plate centre. That measurement uses the
    /// actual notched production plate, not either calibration plate surface.
    /// </summary>
    public const double PinEdgeToProductionCenterMm = 96.918;
    /// <summary>Depth of each notch cut into the pin side, measured from the plate edge.</summary>
    public const double NotchDepthMm = 5.0;
    /// <summary>
    /// Notch axis to production plate centre (code-4654): 87.5 mm.
    /// </summary>
    public const double PinToProductionPlateCenterMm = 87.5;
    /// <summary>
    /// How much farther the notch axis is from the production centre than the drawing implies,
    /// measured on the scan (code-4654): 2.5 mm.
    /// </summary>
    public const double MeasuredExtraMm = 2.5;
    /// <summary>
    /// The drawing's (0,0) origin lies this far from the plate centre, *away from the notch
    /// axis* (code-4654): pin edge 96.918 − notch axis 87.5 − 5 notch − 2.5 measured.
    /// </summary>
    public const double DrawingOriginFromPlateCenterMm = 1.918;
    /// <summary>The side the notches + crosshair point at.</summary>
    public const PlateAxisSide PinSide = PlateAxisSide.PlusY;

    /// <summary>
    /// Accepted difference between the measured plate width and the expected calibration plate
    /// width. A 100 mm prototype must fail here, because no such target is intentionally clear.
    /// </summary>
    public const double SizeToleranceMm = 3.0;

    /// <summary>
    /// Centre of the calibration plate relative to the production plate centre: the pin edge
    /// lies 96.918 mm from the production centre and half the plate height from its own.
    /// </summary>
    public static (double X, double Y) CalibrationPlateCenter => (0, PinEdgeToProductionCenterMm - CalibrationPlateHeightMm / 2.0);

    /// <summary>
    /// Measurement guards only. Tolerances for an individually measured plate belong to the
    /// lithography side, not to galvo fitting.
    /// </summary>
    public const double MaxRotationDeg = 5.0;
    /// <summary>Measurement guard, not a product tolerance. See <see cref="MaxRotationDeg"/>.</summary>
    public const double MaxOffsetMm = 30.0;

    /// <summary>
    /// Fits the plate from the set targets, by edge positions.
    /// </summary>
    /// <param name="marks">Scan pixel → build target slot, for the targets the galvo covers.</param>
    /// <param name="edges">
    /// Two points on each of the plate's edges, one set per side: the solver finds each
    /// *plate edge's* intercept along its outward normal.
    /// </param>
    /// <param name="notchSide">
    /// Side of the pin axis whose edge is notched and crosshaired — the producer of a
    /// real scan has the count per side and passes its maximum (see
    /// <c>ThorLabsCamera.ScanProductionRing</c>). Null skips the check.
    /// </param>
    public static ProductionPlateFit Fit(
        IReadOnlyList<((double Px, double Py) Pixel, (double X, double Y) Slot)> marks,
        IReadOnlyList<(PlateAxisSide Side, (double X, double Y) From, (double X, double Y) To)> edges,
        PlateAxisSide? notchSide)
    {
        // RigidFit averages the marks, so an empty list would throw there; three marks is the
        // minimum accepted here.
        if (marks.Count < 3)
            throw new InvalidOperationException("Poucas marcas para posicionar o gabarito na placa.");
        // A null side skips this check, and any side other than PinSide is fatal, so
        // PinSideFromNotches below is false only when the check was skipped.
        if (notchSide is { } side && side != PinSide)
            throw new InvalidOperationException(
                $"Os entalhes dos pinos apareceram no lado {Name(side)} do gabarito, e deveriam estar no " +
                $"lado {Name(PinSide)} (o dos traços). Confira se a seta e os traços do centro foram lidos " +
                "(resumo do scan) e se a placa estava encaixada nos pinos.");

        // Tau is also used below as the interior point that decides which way each edge normal
        // faces.
        var (beta, tau) = RigidFit(marks);

        // Outward unit normal (pointing away from the centre) → the side's intercept d.
        (double X, double Y) OutwardNormal(PlateAxisSide axis, out double d)
        {
            // Only the first edge given for a side is used. A missing side yields a NaN normal and
            // d = 0, and callers test X for NaN.
            var e = edges.FirstOrDefault(e => e.Side == axis);
            if (e == default)
            {
                d = 0;
                return (double.NaN, double.NaN);
            }

            // If From equals To, len is zero and the normal comes out NaN, so a degenerate edge is
            // reported as missing, just like an absent one.
            double dx = e.To.X - e.From.X, dy = e.To.Y - e.From.Y;
            double len = Math.Sqrt(dx * dx + dy * dy);
            // Edge direction turned 90° counter-clockwise; its sign is settled just below.
            var n = (X: -dy / len, Y: dx / len);
            // Orient it outward — away from the rigid fit's centre.
            if (n.X * (e.From.X - tau.X) + n.Y * (e.From.Y - tau.Y) < 0)
                n = (-n.X, -n.Y);
            // d is the edge line's offset along n, so d − n·p is how far a point p lies inside
            // that edge.
            d = n.X * e.From.X + n.Y * e.From.Y;
            return n;
        }

        // Pin side and both side edges are required; the edge opposite the pins only adds the
        // optional height.
        var side2 = OutwardNormal(PinSide, out var cPin);
        var right = OutwardNormal(PlateAxisSide.PlusX, out var rRight);
        var left = OutwardNormal(PlateAxisSide.MinusX, out var rLeft);
        var missing = new List<string>();
        if (double.IsNaN(side2.X)) missing.Add($"a dos entalhes ({Name(PinSide)})");
        if (double.IsNaN(right.X)) missing.Add(Name(PlateAxisSide.PlusX));
        if (double.IsNaN(left.X)) missing.Add(Name(PlateAxisSide.MinusX));
        if (missing.Count > 0)
            throw new InvalidOperationException(
                "Para alinhar à placa de produção, o scan precisa mostrar a placa de calibração " +
                "inteira, com fundo em volta. Faltou a borda " + string.Join(", ", missing) + ".");

        // Production centre: 96.918 mm inside the pin edge, and midway between the side edges.
        double a1 = side2.X, a2 = side2.Y;
        // Two linear conditions fix the centre c. The first is n_pin·c = cPin − 96.918. The second
        // is equal distance to both side edges, (nR − nL)·c = rRight − rLeft. Both are solved by
        // Cramer's rule. Example: sides at x = ±110 give nR − nL = (2, 0) and c2 = 0, so c.X = 0.
        double b1 = right.X - left.X, b2 = right.Y - left.Y;
        double c1 = cPin - PinEdgeToProductionCenterMm;
        double c2 = rRight - rLeft;
        double det = a1 * b2 - a2 * b1;
        // A determinant near zero means the pin normal is parallel to nR − nL, so the three edges
        // fix no single centre.
        if (Math.Abs(det) < 1e-9)
            throw new InvalidOperationException("As bordas da placa achadas no scan não formam um retângulo.");
        var c = ((c1 * b2 - a2 * c2) / det, (a1 * c2 - c1 * b1) / det);

        // Measured width between the side edges, in mm.
        double widthMm = rRight - Dot(right, c) + (rLeft - Dot(left, c));
        // The width is the sum of the centre's distances to both side edges. Sides at x = ±110
        // give 220, and anything outside 217–223 mm is rejected.
        if (Math.Abs(widthMm - CalibrationPlateWidthMm) > SizeToleranceMm)
            throw new InvalidOperationException(
                $"A placa do scan mede {widthMm.ToString("0.0", System.Globalization.CultureInfo.GetCultureInfo("pt-BR"))} mm entre as laterais; " +
                $"a placa de calibração tem {CalibrationPlateWidthMm:0} mm. " +
                "O gabarito precisa ser marcado na placa de calibração encaixada nos pinos.");
        // Height stays null when the edge opposite the pins is missing. Otherwise it is 96.918
        // plus the centre's distance to that edge, e.g. 96.918 + 105.082 = 202.
        double? heightMm = null;
        var heightRing = OutwardNormal(Opposite(PinSide), out var cOpp);
        if (!double.IsNaN(heightRing.X))
            heightMm = PinEdgeToProductionCenterMm + (cOpp - Dot(heightRing, c));

        // Mean edge tilt relative to the rigid fit, each wrapped into a quarter turn.
        double angle = edges.Average(e => WrapQuarter(Math.Atan2(e.To.Y - e.From.Y, e.To.X - e.From.X) - beta));
        // The offset is tau − c turned back by the full angle phi into the plate frame. The
        // reported rotation is the residual edge tilt, negated.
        double phi = beta + angle;
        double cos = Math.Cos(-phi), sin = Math.Sin(-phi);
        double tx = tau.X - c.Item1, ty = tau.Y - c.Item2;
        var fit = new ProductionPlateFit(
            RotationDeg: -angle * 180.0 / Math.PI,
            OffsetXMm: cos * tx - sin * ty,
            OffsetYMm: sin * tx + cos * ty,
            PlateWidthMm: widthMm,
            PlateHeightMm: heightMm,
            PinSideFromNotches: notchSide == PinSide);
        // The radial offset is compared, not each axis on its own; both limits only catch scans
        // that cannot be this plate.
        if (Math.Abs(fit.RotationDeg) > MaxRotationDeg ||
            Math.Sqrt(fit.OffsetXMm * fit.OffsetXMm + fit.OffsetYMm * fit.OffsetYMm) > MaxOffsetMm)
            throw new InvalidOperationException(
                $"Posição do gabarito na placa fora do esperado ({fit.Describe()}). " +
                "Confira se o scan é da placa de calibração e se as bordas azuis estão nas bordas da placa.");
        return fit;
    }

    /// <summary>
    /// Optimal point-cloud alignment: the rigid transform (angle + translation) mapping the
    /// target pixels onto their slots in the least-squares sense.
    /// </summary>
    static (double Beta, (double X, double Y) Tau) RigidFit(
        IReadOnlyList<((double X, double Y) Pixel, (double X, double Y) Slot)> marks)
    {
        // Closed-form least-squares rotation: with centred pairs, beta = atan2(Σ cross, Σ dot). No
        // scale is fitted. If every centred pair is zero, Atan2(0, 0) gives beta = 0.
        double mp = marks.Average(m => m.Pixel.X), mq = marks.Average(m => m.Pixel.Y);
        double mx = marks.Average(m => m.Slot.X), my = marks.Average(m => m.Slot.Y);
        double s = 0, d = 0;
        foreach (var (pixel, slot) in marks)
        {
            (double X, double Y) dp = (pixel.X - mp, pixel.Y - mq), dx = (slot.X - mx, slot.Y - my);
            d += dp.X * dx.X + dp.Y * dx.Y;
            s += dp.X * dx.Y - dp.Y * dx.X;
        }
        double beta = Math.Atan2(s, d);
        double cos = Math.Cos(beta), sin = Math.Sin(beta);
        // Tau is where the pixel origin lands: the slot centroid minus the rotated pixel centroid.
        var tau = (X: mx - (cos * mp - sin * mq), Y: my - (sin * mp + cos * mq));
        return (beta, tau);
    }

    static double Dot((double X, double Y) n, (double X, double Y) p) => n.X * p.X + n.Y * p.Y;
    static double WrapQuarter(double radians)
    {
        const double Quarter = Math.PI / 2.0;
        double wrapped = radians - Quarter * Math.Round(radians / Quarter);
        // Math.Round leaves wrapped in [−45°, 45°]; the −45° end is moved to +45° so both
        // boundaries give one value.
        return wrapped <= -Quarter / 2 ? wrapped + Quarter : wrapped;
    }

    static PlateAxisSide Opposite(PlateAxisSide side) => side switch
    {
        PlateAxisSide.PlusX => PlateAxisSide.MinusX,
        PlateAxisSide.MinusX => PlateAxisSide.PlusX,
        PlateAxisSide.PlusY => PlateAxisSide.MinusY,
        _ => PlateAxisSide.PlusY
    };

    public static string Name(PlateAxisSide side) => side switch
    {
        PlateAxisSide.PlusX => "+X (da seta)",
        PlateAxisSide.MinusX => "−X",
        PlateAxisSide.PlusY => "+Y (dos traços)",
        _ => "−Y"
    };
}
