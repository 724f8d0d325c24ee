// Stands in for the entity classes of the IxMilia.Dxf package (not served here): the entities the
// DXF import draws, with their geometry as the file gives it (angles in degrees, points in
// drawing units).
namespace IxMilia.Dxf.Entities;

public abstract class DxfEntity
{
    public string Layer { get; set; } = "0";
    public DxfColor Color { get; set; } = DxfColor.ByLayer;
    /// <summary>Group code 67: the entity belongs to a paper-space layout.</summary>
    public bool IsInPaperSpace { get; set; }

    internal virtual void Read(DxfCodePair pair)
    {
        switch (pair.Code)
        {
            case 8: Layer = pair.Value; break;
            case 62: Color = new DxfColor((short)pair.Int); break;
            case 67: IsInPaperSpace = pair.Int == 1; break;
        }
    }
}

public class DxfLine : DxfEntity
{
    public DxfPoint P1 { get; set; }
    public DxfPoint P2 { get; set; }

    internal override void Read(DxfCodePair pair)
    {
        switch (pair.Code)
        {
            case 10: P1 = P1 with { X = pair.Double }; break;
            case 20: P1 = P1 with { Y = pair.Double }; break;
            case 30: P1 = P1 with { Z = pair.Double }; break;
            case 11: P2 = P2 with { X = pair.Double }; break;
            case 21: P2 = P2 with { Y = pair.Double }; break;
            case 31: P2 = P2 with { Z = pair.Double }; break;
            default: base.Read(pair); break;
        }
    }
}

public class DxfCircle : DxfEntity
{
    public DxfPoint Center { get; set; }
    public double Radius { get; set; }
    public DxfVector Normal { get; set; } = DxfVector.ZAxis;

    internal override void Read(DxfCodePair pair)
    {
        switch (pair.Code)
        {
            case 10: Center = Center with { X = pair.Double }; break;
            case 20: Center = Center with { Y = pair.Double }; break;
            case 30: Center = Center with { Z = pair.Double }; break;
            case 40: Radius = pair.Double; break;
            case 210: Normal = Normal with { X = pair.Double }; break;
            case 220: Normal = Normal with { Y = pair.Double }; break;
            case 230: Normal = Normal with { Z = pair.Double }; break;
            default: base.Read(pair); break;
        }
    }
}

/// <summary>An arc drawn counter-clockwise from StartAngle to EndAngle (degrees) about Normal.</summary>
public class DxfArc : DxfEntity
{
    public DxfPoint Center { get; set; }
    public double Radius { get; set; }
    public double StartAngle { get; set; }
    public double EndAngle { get; set; } = 360;
    public DxfVector Normal { get; set; } = DxfVector.ZAxis;

    internal override void Read(DxfCodePair pair)
    {
        switch (pair.Code)
        {
            case 10: Center = Center with { X = pair.Double }; break;
            case 20: Center = Center with { Y = pair.Double }; break;
            case 30: Center = Center with { Z = pair.Double }; break;
            case 40: Radius = pair.Double; break;
            case 50: StartAngle = pair.Double; break;
            case 51: EndAngle = pair.Double; break;
            case 210: Normal = Normal with { X = pair.Double }; break;
            case 220: Normal = Normal with { Y = pair.Double }; break;
            case 230: Normal = Normal with { Z = pair.Double }; break;
            default: base.Read(pair); break;
        }
    }
}

/// <summary>
/// An ellipse: MajorAxis is the end of the major axis relative to Center, MinorAxisRatio the
/// minor/major length ratio, and the parameters (radians) bound the drawn part.
/// </summary>
public class DxfEllipse : DxfEntity
{
    public DxfPoint Center { get; set; }
    public DxfVector MajorAxis { get; set; } = new(1, 0, 0);
    public double MinorAxisRatio { get; set; } = 1;
    public double StartParameter { get; set; }
    public double EndParameter { get; set; } = 2 * Math.PI;
    public DxfVector Normal { get; set; } = DxfVector.ZAxis;

    internal override void Read(DxfCodePair pair)
    {
        switch (pair.Code)
        {
            case 10: Center = Center with { X = pair.Double }; break;
            case 20: Center = Center with { Y = pair.Double }; break;
            case 30: Center = Center with { Z = pair.Double }; break;
            case 11: MajorAxis = MajorAxis with { X = pair.Double }; break;
            case 21: MajorAxis = MajorAxis with { Y = pair.Double }; break;
            case 31: MajorAxis = MajorAxis with { Z = pair.Double }; break;
            case 40: MinorAxisRatio = pair.Double; break;
            case 41: StartParameter = pair.Double; break;
            case 42: EndParameter = pair.Double; break;
            case 210: Normal = Normal with { X = pair.Double }; break;
            case 220: Normal = Normal with { Y = pair.Double }; break;
            case 230: Normal = Normal with { Z = pair.Double }; break;
            default: base.Read(pair); break;
        }
    }
}

/// <summary>A vertex of a DxfLwPolyline. Bulge is tan(θ/4) of the arc to the next vertex (0 = straight).</summary>
public class DxfLwPolylineVertex
{
    public double X { get; set; }
    public double Y { get; set; }
    public double Bulge { get; set; }
}

public class DxfLwPolyline : DxfEntity
{
    public List<DxfLwPolylineVertex> Vertices { get; } = new();
    public bool IsClosed { get; set; }
    public double Elevation { get; set; }
    public DxfVector Normal { get; set; } = DxfVector.ZAxis;

    internal override void Read(DxfCodePair pair)
    {
        switch (pair.Code)
        {
            // Each X starts a new vertex; the Y and bulge that follow belong to it.
            case 10: Vertices.Add(new DxfLwPolylineVertex { X = pair.Double }); break;
            case 20 when Vertices.Count > 0: Vertices[^1].Y = pair.Double; break;
            case 42 when Vertices.Count > 0: Vertices[^1].Bulge = pair.Double; break;
            case 38: Elevation = pair.Double; break;
            case 70: IsClosed = (pair.Int & 1) != 0; break;
            case 210: Normal = Normal with { X = pair.Double }; break;
            case 220: Normal = Normal with { Y = pair.Double }; break;
            case 230: Normal = Normal with { Z = pair.Double }; break;
            default: base.Read(pair); break;
        }
    }
}

/// <summary>A VERTEX of a DxfPolyline.</summary>
public class DxfVertex : DxfEntity
{
    public DxfPoint Location { get; set; }
    public double Bulge { get; set; }

    internal override void Read(DxfCodePair pair)
    {
        switch (pair.Code)
        {
            case 10: Location = Location with { X = pair.Double }; break;
            case 20: Location = Location with { Y = pair.Double }; break;
            case 30: Location = Location with { Z = pair.Double }; break;
            case 42: Bulge = pair.Double; break;
            default: base.Read(pair); break;
        }
    }
}

/// <summary>An old-style POLYLINE with its VERTEX entities (2D or 3D).</summary>
public class DxfPolyline : DxfEntity
{
    public List<DxfVertex> Vertices { get; } = new();
    public bool IsClosed { get; set; }
    /// <summary>Bit 8 of the flags: the vertices are 3D points and carry no bulges.</summary>
    public bool Is3DPolyline { get; set; }
    public double Elevation { get; set; }
    public DxfVector Normal { get; set; } = DxfVector.ZAxis;

    internal override void Read(DxfCodePair pair)
    {
        switch (pair.Code)
        {
            case 30: Elevation = pair.Double; break;
            case 70:
                IsClosed = (pair.Int & 1) != 0;
                Is3DPolyline = (pair.Int & 8) != 0;
                break;
            case 210: Normal = Normal with { X = pair.Double }; break;
            case 220: Normal = Normal with { Y = pair.Double }; break;
            case 230: Normal = Normal with { Z = pair.Double }; break;
            default: base.Read(pair); break;
        }
    }
}

public enum DxfHorizontalTextJustification
{
    Left = 0,
    Center = 1,
    Right = 2,
    Aligned = 3,
    Middle = 4,
    Fit = 5
}

public enum DxfVerticalTextJustification
{
    Baseline = 0,
    Bottom = 1,
    Middle = 2,
    Top = 3
}

/// <summary>
/// A single-line TEXT. Location is the first alignment point; when the text is not left/baseline
/// justified, SecondAlignmentPoint is where the justification puts it.
/// </summary>
public class DxfText : DxfEntity
{
    public string Value { get; set; } = "";
    public DxfPoint Location { get; set; }
    public DxfPoint SecondAlignmentPoint { get; set; }
    public double TextHeight { get; set; } = 1;
    /// <summary>Degrees, counter-clockwise.</summary>
    public double Rotation { get; set; }
    public double RelativeXScaleFactor { get; set; } = 1;
    public string TextStyleName { get; set; } = "STANDARD";
    public DxfHorizontalTextJustification HorizontalTextJustification { get; set; }
    public DxfVerticalTextJustification VerticalTextJustification { get; set; }

    internal override void Read(DxfCodePair pair)
    {
        switch (pair.Code)
        {
            case 1: Value = pair.Value; break;
            case 7: TextStyleName = pair.Value; break;
            case 10: Location = Location with { X = pair.Double }; break;
            case 20: Location = Location with { Y = pair.Double }; break;
            case 30: Location = Location with { Z = pair.Double }; break;
            case 11: SecondAlignmentPoint = SecondAlignmentPoint with { X = pair.Double }; break;
            case 21: SecondAlignmentPoint = SecondAlignmentPoint with { Y = pair.Double }; break;
            case 31: SecondAlignmentPoint = SecondAlignmentPoint with { Z = pair.Double }; break;
            case 40: TextHeight = pair.Double; break;
            case 41: RelativeXScaleFactor = pair.Double; break;
            case 50: Rotation = pair.Double; break;
            case 72: HorizontalTextJustification = (DxfHorizontalTextJustification)pair.Int; break;
            case 73: VerticalTextJustification = (DxfVerticalTextJustification)pair.Int; break;
            default: base.Read(pair); break;
        }
    }
}

/// <summary>Where an MTEXT's insertion point sits on its text box (group code 71).</summary>
public enum DxfAttachmentPoint
{
    TopLeft = 1,
    TopCenter = 2,
    TopRight = 3,
    MiddleLeft = 4,
    MiddleCenter = 5,
    MiddleRight = 6,
    BottomLeft = 7,
    BottomCenter = 8,
    BottomRight = 9
}

/// <summary>
/// A multi-line MTEXT. Text is the raw value with its formatting codes (\P paragraph breaks and
/// the like) as the file holds them.
/// </summary>
public class DxfMText : DxfEntity
{
    private string _head = "";
    private string _tail = "";

    public string Text
    {
        get => _head + _tail;
        set { _head = ""; _tail = value; }
    }
    public DxfPoint InsertionPoint { get; set; }
    public double InitialTextHeight { get; set; } = 1;
    /// <summary>Degrees, counter-clockwise; used when XAxisDirection is not given.</summary>
    public double RotationAngle { get; set; }
    public DxfVector XAxisDirection { get; set; } = new(1, 0, 0);
    public double ReferenceRectangleWidth { get; set; }
    public DxfAttachmentPoint AttachmentPoint { get; set; } = DxfAttachmentPoint.TopLeft;
    public string TextStyleName { get; set; } = "STANDARD";

    internal override void Read(DxfCodePair pair)
    {
        switch (pair.Code)
        {
            // Long texts come as 250-character chunks in group 3, ended by group 1.
            case 3: _head += pair.Value; break;
            case 1: _tail = pair.Value; break;
            case 7: TextStyleName = pair.Value; break;
            case 10: InsertionPoint = InsertionPoint with { X = pair.Double }; break;
            case 20: InsertionPoint = InsertionPoint with { Y = pair.Double }; break;
            case 30: InsertionPoint = InsertionPoint with { Z = pair.Double }; break;
            case 11: XAxisDirection = XAxisDirection with { X = pair.Double }; break;
            case 21: XAxisDirection = XAxisDirection with { Y = pair.Double }; break;
            case 31: XAxisDirection = XAxisDirection with { Z = pair.Double }; break;
            case 40: InitialTextHeight = pair.Double; break;
            case 41: ReferenceRectangleWidth = pair.Double; break;
            case 50: RotationAngle = pair.Double; break;
            case 71: AttachmentPoint = (DxfAttachmentPoint)pair.Int; break;
            default: base.Read(pair); break;
        }
    }
}

/// <summary>A control point of a DxfSpline with its weight (1 unless the file gives one).</summary>
public class DxfControlPoint(DxfPoint point, double weight = 1)
{
    public DxfPoint Point { get; set; } = point;
    public double Weight { get; set; } = weight;
}

/// <summary>A NURBS curve as stored: degree, knot vector, weighted control points and fit points.</summary>
public class DxfSpline : DxfEntity
{
    private int _weightCount;

    public int DegreeOfCurve { get; set; } = 3;
    public List<double> KnotValues { get; } = new();
    public List<DxfControlPoint> ControlPoints { get; } = new();
    public List<DxfPoint> FitPoints { get; } = new();
    public bool IsClosed { get; set; }
    public bool IsPeriodic { get; set; }
    public bool IsRational { get; set; }
    public DxfVector Normal { get; set; } = DxfVector.ZAxis;

    internal override void Read(DxfCodePair pair)
    {
        switch (pair.Code)
        {
            case 70:
                IsClosed = (pair.Int & 1) != 0;
                IsPeriodic = (pair.Int & 2) != 0;
                IsRational = (pair.Int & 4) != 0;
                break;
            case 71: DegreeOfCurve = pair.Int; break;
            case 40: KnotValues.Add(pair.Double); break;
            // The n-th weight belongs to the n-th control point, whether the weights follow each
            // point or come after all of them.
            case 41:
                if (_weightCount < ControlPoints.Count)
                    ControlPoints[_weightCount].Weight = pair.Double;
                _weightCount++;
                break;
            case 10: ControlPoints.Add(new DxfControlPoint(new DxfPoint(pair.Double, 0, 0))); break;
            case 20 when ControlPoints.Count > 0: ControlPoints[^1].Point = ControlPoints[^1].Point with { Y = pair.Double }; break;
            case 30 when ControlPoints.Count > 0: ControlPoints[^1].Point = ControlPoints[^1].Point with { Z = pair.Double }; break;
            case 11: FitPoints.Add(new DxfPoint(pair.Double, 0, 0)); break;
            case 21 when FitPoints.Count > 0: FitPoints[^1] = FitPoints[^1] with { Y = pair.Double }; break;
            case 31 when FitPoints.Count > 0: FitPoints[^1] = FitPoints[^1] with { Z = pair.Double }; break;
            case 210: Normal = Normal with { X = pair.Double }; break;
            case 220: Normal = Normal with { Y = pair.Double }; break;
            case 230: Normal = Normal with { Z = pair.Double }; break;
            default: base.Read(pair); break;
        }
    }
}

/// <summary>
/// A block reference: the block's entities, moved so the block's base point lands on Location,
/// scaled, then rotated (degrees) about Location.
/// </summary>
public class DxfInsert : DxfEntity
{
    public string Name { get; set; } = "";
    public DxfPoint Location { get; set; }
    public double XScaleFactor { get; set; } = 1;
    public double YScaleFactor { get; set; } = 1;
    public double ZScaleFactor { get; set; } = 1;
    public double Rotation { get; set; }
    public DxfVector Normal { get; set; } = DxfVector.ZAxis;

    internal override void Read(DxfCodePair pair)
    {
        switch (pair.Code)
        {
            case 2: Name = pair.Value; break;
            case 10: Location = Location with { X = pair.Double }; break;
            case 20: Location = Location with { Y = pair.Double }; break;
            case 30: Location = Location with { Z = pair.Double }; break;
            case 41: XScaleFactor = pair.Double; break;
            case 42: YScaleFactor = pair.Double; break;
            case 43: ZScaleFactor = pair.Double; break;
            case 50: Rotation = pair.Double; break;
            case 210: Normal = Normal with { X = pair.Double }; break;
            case 220: Normal = Normal with { Y = pair.Double }; break;
            case 230: Normal = Normal with { Z = pair.Double }; break;
            default: base.Read(pair); break;
        }
    }
}
