// Part of the stand-in for the IxMilia.Dxf package (not served here): one group code and its value.
using System.Globalization;

namespace IxMilia.Dxf;

internal readonly record struct DxfCodePair(int Code, string Value)
{
    public double Double => double.Parse(Value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture);

    public int Int => int.TryParse(Value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var i)
        ? i
        : (int)Double;
}
