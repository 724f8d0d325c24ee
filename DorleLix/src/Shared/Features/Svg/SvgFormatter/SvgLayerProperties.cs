/*
 * Holds the attribute keys used to store layer settings on SVG elements. Each key is built from
 * the Inkscape namespace URI, a colon and a local name. SvgFormatterHelpers reads and writes
 * Hidden and Locked by these exact strings in an element's custom attributes, compared ordinally.
 */
namespace DorleLix.Modules.Shared.Features.Svg.SvgFormatter;

public static class SvgLayerProperties
{
    /// <summary>
    /// This short prefix is kept apart from the URI; the keys below are built from
    /// InkscapeNamespace, not from this value.
    /// </summary>
    public static readonly string InkscapeKey = "inkscape";
    public static readonly string InkscapeNamespace = "http://www.inkscape.org/namespaces/inkscape";
    public static readonly string LayerGroupMode = "layer";

    public static class Attributes
    {
        /// <summary>
        /// The key uses the full namespace URI rather than the short prefix. Renaming a local name,
        /// or changing this format, changes which stored attributes are found.
        /// </summary>
        public static string AttrWithNamespace(string attr)
        {
            return $"{InkscapeNamespace}:{attr}";
        }

        public static readonly string GroupMode = AttrWithNamespace("groupmode");

        public static readonly string Label = AttrWithNamespace("label");

        public static readonly string Engrave = AttrWithNamespace("engrave");

        public static readonly string Power = AttrWithNamespace("power");

        public static readonly string Feed = AttrWithNamespace("feed");

        public static readonly string EngraveType = AttrWithNamespace("engrave_type");

        public static readonly string Resolution = AttrWithNamespace("resolution");

        public static readonly string LineSpacing = AttrWithNamespace("line_spacing");

        public static readonly string Threshold = AttrWithNamespace("threshold");

        public static readonly string FillAngle = AttrWithNamespace("fill_angle");

        public static readonly string CrossHatch = AttrWithNamespace("cross_hatch");

        public static readonly string FillAngle2 = AttrWithNamespace("fill_angle2");

        public static readonly string ImageFilter = AttrWithNamespace("image_filter");

        public static readonly string ImageBrightness = AttrWithNamespace("image_brightness");

        public static readonly string ImageContrast = AttrWithNamespace("image_contrast");

        public static readonly string ImageDetail = AttrWithNamespace("image_detail");

        public static readonly string ImageInvert = AttrWithNamespace("image_invert");

        public static readonly string DisplayNumber = AttrWithNamespace("display-number");

        public static readonly string ObjectNumber = AttrWithNamespace("object-number");

        public static readonly string Passes = AttrWithNamespace("passes");
        public static readonly string Frequency = AttrWithNamespace("frequency");
        public static readonly string QPulseUs = AttrWithNamespace("q_pulse_us");
        /// <summary>
        /// Each of these two flags holds the text True when set and is removed when cleared, as
        /// done by SetElementHidden and SetElementLocked.
        /// </summary>
        public static readonly string Hidden = AttrWithNamespace("hidden");
        public static readonly string Locked = AttrWithNamespace("locked");
    }
}
