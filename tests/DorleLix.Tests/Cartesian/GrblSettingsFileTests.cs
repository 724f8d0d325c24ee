/*
 * Round-trips GRBL settings through the file format. Formatted pairs, wrapped in a comment line,
 * CRLF endings, an empty-valued entry, a G-code line and an ok reply, must parse back to exactly
 * the original list.
 */
using DorleLix.Modules.Cartesian.Pages.Connection;
using Xunit;

namespace DorleLix.Tests.Cartesian;

public class GrblSettingsFileTests
{
    [Fact]
    public void Exported_settings_import_back_and_other_lines_are_skipped()
    {
        var settings = new List<(string Key, string Value)> { ("$100", "80.000"), ("$130", "400"), ("$Sensors/EnableTherm", "On") };

        var text = GrblSettingsFileFormat.Format(settings);

        Assert.Equal(settings, GrblSettingsFileFormat.Parse("; exported\r\n" + text.Replace("\n", "\r\n") + "$22=\nG0 X1\nok\n"));
    }
}
