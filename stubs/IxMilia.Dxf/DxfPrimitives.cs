// Stands in for the value types and tables of the IxMilia.Dxf package (not served here).
namespace IxMilia.Dxf;

/// <summary>A point in drawing coordinates (group codes 10/20/30 and their siblings).</summary>
public readonly record struct DxfPoint(double X, double Y, double Z)
{
    public static DxfPoint Origin => new(0, 0, 0);
}

/// <summary>A direction, such as an extrusion normal or an ellipse's major axis.</summary>
public readonly record struct DxfVector(double X, double Y, double Z)
{
    public static DxfVector ZAxis => new(0, 0, 1);
}

/// <summary>An ACI colour number (group code 62): 0 is BYBLOCK, 256 is BYLAYER, 1..255 an index.</summary>
public readonly record struct DxfColor(short RawValue)
{
    public static DxfColor ByLayer => new(256);
    public static DxfColor ByBlock => new(0);
    public bool IsByLayer => RawValue == 256;
    public bool IsByBlock => RawValue == 0;
    public bool IsIndex => RawValue is >= 1 and <= 255;
}

/// <summary>Drawing units of $INSUNITS.</summary>
public enum DxfUnits
{
    Unitless = 0,
    Inches = 1,
    Feet = 2,
    Miles = 3,
    Millimeters = 4,
    Centimeters = 5,
    Meters = 6,
    Kilometers = 7,
    Microinches = 8,
    Mils = 9,
    Yards = 10,
    Angstroms = 11,
    Nanometers = 12,
    Microns = 13,
    Decimeters = 14,
    Decameters = 15,
    Hectometers = 16,
    Gigameters = 17,
    AstronomicalUnits = 18,
    LightYears = 19,
    Parsecs = 20
}

/// <summary>The HEADER variables the import reads.</summary>
public class DxfHeader
{
    /// <summary>$INSUNITS; Unitless when the file does not say.</summary>
    public DxfUnits DefaultDrawingUnits { get; set; } = DxfUnits.Unitless;
}

/// <summary>An entry of the LAYER table.</summary>
public class DxfLayer(string name)
{
    public string Name { get; set; } = name;
    public DxfColor Color { get; set; } = new(7);
    /// <summary>False when the layer's colour number is negative (layer turned off).</summary>
    public bool IsLayerOn { get; set; } = true;
    /// <summary>Bit 1 of the layer flags (group code 70).</summary>
    public bool IsFrozen { get; set; }
}
