namespace DorleLix.Modules.Cartesian.Pages.Connection;

/// <summary>
/// GRBL parameters file (.nc): one "$n=value" line per setting, the form that $$ prints. On import
/// every other line (comments, blanks, a setting without a value) is skipped.
/// </summary>
public static class GrblSettingsFileFormat
{
    public static List<(string Key, string Value)> Parse(string content)
    {
        var settings = new List<(string Key, string Value)>();
        foreach (var rawLine in (content ?? string.Empty).Split('\n'))
        {
            var line = rawLine.Trim();
            var eqIdx = line.IndexOf('=');
            if (line.StartsWith('$') && eqIdx > 1 && eqIdx < line.Length - 1)
                settings.Add((line[..eqIdx].Trim(), line[(eqIdx + 1)..].Trim()));
        }

        return settings;
    }

    public static string Format(IEnumerable<(string Key, string Value)> settings) =>
        string.Concat(settings.Select(s => $"{s.Key}={s.Value}\n"));
}
