/*
 * Turns raw DXF text into display strings. CleanControlCodes first replaces %% codes with regular
 * expressions and then decodes \U+ escapes. MTextLines walks MTEXT one character at a time, splits
 * it into lines at paragraph breaks and newlines, drops formatting codes, and then runs
 * CleanControlCodes on each line. The helpers TryHex, StackedText and SkipThroughSemicolon share
 * the scan index through ref or an explicit offset.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace DorleLix.Modules.Shared.Features.Svg.DxfImport;

/// <summary>
/// Converts DXF text codes into display text: %% codes for symbols, \U+XXXX for unicode, and the
/// formatting subset of MTEXT. "%%%" is a literal percent sign; underline, overline and strike
/// toggles are dropped.
/// </summary>
internal static class DxfTextCleaner
{
    /// <summary>
    /// These letters start a code whose parameters run up to a ';'. The whole code is skipped.
    /// Letters handled earlier in the switch never reach this check.
    /// </summary>
    private const string ParameterCodes = "fFHhCcTtQqWwAap";

    /// <summary>
    /// "%%c" fills the ch group and "%%065" fills the ascii group. The toggles %%u, %%o and %%k
    /// match with neither group, so they are removed.
    /// </summary>
    private static readonly Regex PercentCode = new(
        @"%%(?:(?<ch>[cCdDpP%])|[uUoOkK]|(?<ascii>\d{3}))",
        RegexOptions.Compiled);

    private static readonly Regex UnicodeEscape = new(
        @"\\U\+(?<hex>[0-9A-Fa-f]{4})",
        RegexOptions.Compiled);

    public static string CleanControlCodes(string raw)
    {
        if (string.IsNullOrEmpty(raw))
        {
            return string.Empty;
        }

        // Three digits are read as a decimal character code. "%%%" maps to a single "%". Example:
        // "45%%d" becomes "45°".
        string result = PercentCode.Replace(raw, match =>
        {
            if (match.Groups["ascii"].Success)
            {
                return ((char)int.Parse(match.Groups["ascii"].Value, CultureInfo.InvariantCulture)).ToString();
            }
            if (!match.Groups["ch"].Success)
            {
                return string.Empty;
            }
            return match.Groups["ch"].Value.ToLowerInvariant() switch
            {
                "c" => "Ø",
                "d" => "°",
                "p" => "±",
                _ => "%"
            };
        });
        // Unicode escapes are decoded after the percent codes, so escapes in the text are still
        // resolved.
        return DecodeUnicodeEscapes(result);
    }

    /// <summary>
    /// Exactly four hex digits are required. The result is cast to a single char.
    /// </summary>
    public static string DecodeUnicodeEscapes(string value) =>
        UnicodeEscape.Replace(value, match =>
            ((char)int.Parse(match.Groups["hex"].Value, NumberStyles.HexNumber, CultureInfo.InvariantCulture)).ToString());

    /// <summary>
    /// Splits MTEXT content into display lines and strips the formatting codes that are safe to
    /// drop on import (font/height/style settings); unknown backslash escapes are kept literally.
    /// </summary>
    public static IReadOnlyList<string> MTextLines(string raw)
    {
        var lines = new List<string>();
        var current = new System.Text.StringBuilder();

        for (int i = 0; i < raw.Length; i++)
        {
            char c = raw[i];
            // A backslash in the last position skips this branch and is kept as an ordinary
            // character.
            if (c == '\\' && i + 1 < raw.Length)
            {
                char code = raw[++i];
                switch (code)
                {
                    case 'K':
                    case 'L':
                    case 'O':
                    case 'X':
                    case 'k':
                    case 'l':
                    case 'o':
                        // Underline, overline and strike toggles carry no text.
                        continue;
                    // Both \P and \N end the current display line.
                    case 'P':
                    case 'N':
                        lines.Add(current.ToString());
                        current.Clear();
                        continue;
                    // Escaped braces and backslashes are kept as text. Unescaped braces are only
                    // grouping and are dropped further down.
                    case '\\':
                    case '{':
                    case '}':
                        current.Append(code);
                        continue;
                    case '~':
                        current.Append(' ');
                        continue;
                    case 'U':
                        // \U+XXXX unicode escape
                        if (i + 1 < raw.Length && raw[i + 1] == '+' &&
                            TryHex(raw, i + 2, out char unicode))
                        {
                            current.Append(unicode);
                            // This skips the '+' and the four digits, and the loop's increment
                            // moves past the last one. For "\U+00B0x", i goes from the U at index
                            // 1 to 6, then to 7, which is 'x'.
                            i += 5;
                            continue;
                        }
                        // If the escape is malformed, 'U' is not a parameter code, so "\U" is kept
                        // as text.
                        break;
                    case 'S':
                        // Fractions: numerator/denominator separated by ^ or #.
                        current.Append(StackedText(raw, ref i));
                        continue;
                }

                // The skip leaves i on the ';' so the loop's increment steps past it. If there is
                // no ';', the rest of the string is dropped.
                if (ParameterCodes.IndexOf(code) >= 0)
                {
                    // Parameterized codes (\pi100,l50;) - drop them including parameters.
                    SkipThroughSemicolon(raw, ref i);
                }
                else
                {
                    current.Append('\\').Append(code);
                }
                continue;
            }

            switch (c)
            {
                case '{':
                case '}':
                    break;
                // Carriage returns are dropped so that a CRLF pair splits the line only once, at
                // the '\n'.
                case '\r':
                    break;
                case '\n':
                    lines.Add(current.ToString());
                    current.Clear();
                    break;
                default:
                    current.Append(c);
                    break;
            }
        }

        // The last line is always added, so empty input yields one empty line.
        lines.Add(current.ToString());
        for (int i = 0; i < lines.Count; i++)
        {
            // Percent and unicode codes are resolved after the split, per line.
            lines[i] = CleanControlCodes(lines[i]);
        }
        return lines;
    }

    private static bool TryHex(string raw, int start, out char value)
    {
        value = '\0';
        // This is false when fewer than four characters remain after start.
        if (start + 4 > raw.Length)
        {
            return false;
        }
        if (!int.TryParse(raw.AsSpan(start, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int code))
        {
            return false;
        }
        value = (char)code;
        return true;
    }

    private static string StackedText(string raw, ref int i)
    {
        // The search starts after the 'S'. With no ';' the whole rest of the text is consumed and
        // nothing is returned.
        int end = raw.IndexOf(';', i + 1);
        if (end < 0)
        {
            i = raw.Length;
            return string.Empty;
        }
        string body = raw.Substring(i + 1, end - i - 1);
        i = end;
        return body.Replace('^', '/').Replace('#', '/');
    }

    private static void SkipThroughSemicolon(string raw, ref int i)
    {
        int end = raw.IndexOf(';', i);
        i = end < 0 ? raw.Length : end;
    }
}
