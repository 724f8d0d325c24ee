using System.Text;

namespace DorleLix.Modules.Shared.Features.Svg.DxfImport;

/// <summary>
/// Removes from an ASCII DXF the embedded objects that carry no drawing: OLE frames (pasted
/// spreadsheets, images) and the THUMBNAILIMAGE and ACDSDATA sections. Their binary chunks are
/// often huge and sometimes malformed, and the drawing reads the same without them.
/// </summary>
internal static class DxfEmbeddedObjectFilter
{
    private static readonly HashSet<string> DroppedEntities = new(StringComparer.OrdinalIgnoreCase) { "OLE2FRAME", "OLEFRAME" };
    private static readonly HashSet<string> DroppedSections = new(StringComparer.OrdinalIgnoreCase) { "THUMBNAILIMAGE", "ACDSDATA" };

    /// <summary>
    /// Returns a stream over the filtered file. Binary DXF and text that is not made of code/value
    /// line pairs come back unchanged, for the reader to judge.
    /// </summary>
    public static Stream Apply(Stream input)
    {
        var memory = new MemoryStream();
        input.CopyTo(memory);
        byte[] bytes = memory.ToArray();
        if (bytes.AsSpan().StartsWith("AutoCAD Binary DXF"u8))
            return new MemoryStream(bytes);

        // Latin-1 maps every byte to one char and back, so the kept lines keep their bytes
        // whatever the file's real encoding.
        string[] lines = Encoding.Latin1.GetString(bytes).Split('\n');
        int pairCount = lines.Length / 2;
        var kept = new StringBuilder(bytes.Length);
        bool changed = false;
        int i = 0;
        while (i < pairCount)
        {
            string code = lines[2 * i].Trim();
            string value = lines[2 * i + 1].Trim();
            if (!int.TryParse(code, out _))
                return new MemoryStream(bytes);

            int skipTo = i;
            if (code == "0" && DroppedEntities.Contains(value))
            {
                // An entity runs to the next group 0.
                skipTo = i + 1;
                while (skipTo < pairCount && lines[2 * skipTo].Trim() != "0")
                    skipTo++;
            }
            else if (code == "0" && value == "SECTION" && i + 1 < pairCount
                     && lines[2 * i + 2].Trim() == "2" && DroppedSections.Contains(lines[2 * i + 3].Trim()))
            {
                // A section runs through its ENDSEC.
                skipTo = i + 2;
                while (skipTo < pairCount && !(lines[2 * skipTo].Trim() == "0" && lines[2 * skipTo + 1].Trim() == "ENDSEC"))
                    skipTo++;
                skipTo = Math.Min(skipTo + 1, pairCount);
            }

            if (skipTo > i)
            {
                changed = true;
                i = skipTo;
                continue;
            }

            kept.Append(lines[2 * i]).Append('\n').Append(lines[2 * i + 1]).Append('\n');
            i++;
        }

        if (!changed)
            return new MemoryStream(bytes);
        // Whatever followed the last whole pair (usually an empty line) is kept as it was.
        for (int rest = 2 * pairCount; rest < lines.Length; rest++)
            kept.Append(lines[rest]).Append(rest + 1 < lines.Length ? "\n" : "");
        return new MemoryStream(Encoding.Latin1.GetBytes(kept.ToString()));
    }
}
