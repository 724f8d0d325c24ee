/*
 * Turns G-code text into a list of PreviewLine points for drawing a preview. Parse reads the text
 * line by line and passes each line to ParseLine. Comment lines set the current layer name and the
 * cutting, contour or fill mode. Code lines are cleaned, then M, S and G words update the shared
 * PLine state. ParseStraight reads the X, Y/Z/A and S values of G0/G1 moves, appends PLine and
 * continues with a fresh copy. PLine, the last G word and the last mode live in fields, so a later
 * Parse call starts where the previous one left off.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using DorleLix.Modules.Shared.Features.Svg.SvgGcodeConverter;
using DorleLix.Modules.Shared.Utils;
using static DorleLix.Modules.Shared.Features.Svg.SvgGcodeConverter.GCodeCommon;

namespace DorleLix.Modules.Shared.Features.Gcode
{
    public class GCodeParser
    {
        /// <summary>
        /// Layer header marker; the text after it becomes LayerId on the points that follow.
        /// </summary>
        private const string LayerHeaderPrefix = ";***** Nome Camada:";
        public List<PreviewLine> PreviewLines { get; private set; }
        /// <summary>
        /// Current modal state; ParseLine and ParseStraight mutate it, and it is appended to
        /// PreviewLines once per G0/G1 move.
        /// </summary>
        public PreviewLine PLine { get; private set; }

        /// <summary>
        /// Motion word put in front of coordinate lines that have no G word of their own.
        /// </summary>
        private string _lastG = "G1";
        /// <summary>
        /// Mode last named by a comment line, restored whenever S becomes non-zero.
        /// </summary>
        private GcodeMode _lastMode = GcodeMode.None;
        private string _lastLayerId = string.Empty;
        /// <summary>
        /// Set only here, so every parsed Y/Z/A value is negated.
        /// </summary>
        private bool _flipY = true;
        /// <summary>
        /// Comment texts that mark a mode change, taken from ObterDescricao for each mode.
        /// </summary>
        private string _cutting = ObterDescricao(GcodeMode.Corte);
        private string _contour = ObterDescricao(GcodeMode.Contorno);
        private string _engraving = ObterDescricao(GcodeMode.Preenchimento);

        public GCodeParser()
        {
            PreviewLines = new List<PreviewLine>();
            PLine = new PreviewLine(GcodeTravelMode.Absolute, GcodeMode.None, 0, 0, 0, 0, GcodeLineMode.Straight, 0, "");
        }

        /// <summary>
        /// Clears the list on every call, then fills it with one starting point plus one point per
        /// G0/G1 move. The same list instance is returned each time.
        /// </summary>
        public List<PreviewLine> Parse(string gcode)
        {
            System.Diagnostics.Stopwatch sw = new System.Diagnostics.Stopwatch();
            sw.Start();
            PreviewLines.Clear();
            // The current PLine (the origin on the first call, the last position afterwards)
            // becomes the first point. A copy is taken next so this entry is not mutated.
            PreviewLines.Add(PLine);

            StringReader reader = new StringReader(gcode);

            PLine = new PreviewLine(PLine.travelMode, PLine.mode, PLine.posX, PLine.posY, PLine.tokI, PLine.tokJ, PLine.tokG, PLine.intensity, PLine.LayerId);
            string pline;
            while ((pline = reader.ReadLine()) != null)
            {
                ParseLine(pline);
            }
            reader.Close();
            reader.Dispose();
            sw.Stop();
            Utils.DebugLog.WriteLine($"GcodeParser time (ms): {sw.ElapsedMilliseconds}");
            return PreviewLines;
        }

        /// <summary>
        /// A line counts as a comment only if ';' is its very first character.
        /// </summary>
        private void ParseLine(string line)
        {
            // pular se a linha começa com comentário
            if (line.StartsWith(';') || line == "")
            {
                string trimmedLine = line.TrimStart();
                if (trimmedLine.StartsWith(LayerHeaderPrefix, StringComparison.Ordinal))
                {
                    // Example: ";***** Nome Camada: Corte1 *****" yields "Corte1" once spaces and
                    // asterisks are trimmed.
                    _lastLayerId = trimmedLine.Substring(LayerHeaderPrefix.Length).Trim().Trim('*').Trim();
                    PLine.LayerId = _lastLayerId;
                    return;
                }
                // Mode texts are tried in the order cutting, contour, fill, and the first match
                // wins.
                if (line.Contains(_cutting))
                {
                    PLine.mode = GcodeMode.Corte;
                    _lastMode = PLine.mode;
                    return;
                }
                if (line.Contains(_contour))
                {
                    PLine.mode = GcodeMode.Contorno;
                    _lastMode = PLine.mode;
                    return;
                }
                if (line.Contains(_engraving))
                {
                    PLine.mode = GcodeMode.Preenchimento;
                    _lastMode = PLine.mode;
                    return;
                }
                return;
            }

            CleanLine(ref line);

            if (line.StartsWith('M'))
            {
                // An M line that contains "S0" marks the following moves as non-burning.
                if (line.Contains("S0"))
                {
                    PLine.mode = GcodeMode.None;
                }
            }

            // A line that is only an S word sets intensity; zero turns the mode off and any other
            // value restores _lastMode.
            if (line.StartsWith('S'))
            {
                int sEnd = FindNumberEnd(line, 1);
                PLine.intensity = float.Parse(line.Substring(1, sEnd - 1), CultureInfo.InvariantCulture);
                if (PLine.intensity == 0)
                {
                    PLine.mode = GcodeMode.None;
                }
                else
                {
                    PLine.mode = _lastMode;
                }
            }

            // verificar o modo - absoluto/relativo
            if (line.Contains("G"))
            {
                if (line.Contains("G90"))
                {
                    PLine.travelMode = GcodeTravelMode.Absolute;
                }

                if (line.Contains("G91"))
                {
                    PLine.travelMode = GcodeTravelMode.Relative;
                }

                // Plain substring match, so "G01" qualifies too; only G0/G1 lines produce points.
                if (line.Contains("G1") || line.Contains("G01"))
                {
                    PLine.tokG = GcodeLineMode.Straight;
                    ParseStraight(line);
                    _lastG = "G1";
                }

                // HasCode stops G20 or G21 from counting as G2: for "G21" the character after "G2"
                // is a digit, so there is no match.
                if (HasCode(line, "G2") || line.Contains("G02"))
                {
                    PLine.tokG = GcodeLineMode.Clockwise;
                    _lastG = "G2";
                }

                if (HasCode(line, "G3") || line.Contains("G03"))
                {
                    PLine.tokG = GcodeLineMode.Counterclockwise;
                    _lastG = "G3";
                }

                // G0/G00 travel moves are recorded with mode None so they show as non-burning; an
                // S word on the same line can set the mode back.
                if (line.Contains("G0") && !line.Contains("G01") && !line.Contains("G02") && !line.Contains("G03"))
                {
                    PLine.mode = GcodeMode.None;
                    PLine.tokG = GcodeLineMode.Straight;
                    ParseStraight(line);
                    _lastG = "G0";
                }
            }
        }

        /// <summary>
        /// Example: "x10 y5 ; edge" after a G1 becomes "G1X10Y5", so modal continuation lines are
        /// parsed as the last motion.
        /// </summary>
        private void CleanLine(ref string line)
        {

            // remover comentários
            int cmtPos = line.IndexOf(';');
            if (cmtPos != -1)
            {
                line = line.Substring(0, cmtPos);
            }

            // remover espaços em branco no início e no fim
            line = line.Trim();

            // remover espaços em branco
            line = line.Replace(" ", "");

            // remover tabs
            line = line.Replace("\t", "");

            // converter para maiúsculas
            line = line.ToUpper();

            if (line.Contains("X") || line.Contains("Y") || line.Contains("Z") || line.Contains("A"))
            {
                if (!line.Contains("G"))
                {
                    line = _lastG + line;
                }
            }
        }

        /// <summary>
        /// True only when code appears with no digit right after it, at the end of the line or
        /// before a letter.
        /// </summary>
        private static bool HasCode(string line, string code)
        {
            int idx = line.IndexOf(code, StringComparison.Ordinal);
            while (idx != -1)
            {
                int end = idx + code.Length;
                if (end >= line.Length || !char.IsDigit(line[end])) return true;
                idx = line.IndexOf(code, idx + 1, StringComparison.Ordinal);
            }
            return false;
        }

        /// <summary>
        /// Returns the index just past an optional sign and a run of digits, '.' or ','. It returns
        /// start when nothing follows.
        /// </summary>
        private static int FindNumberEnd(string line, int start)
        {
            int pos = start;
            // Handle sign
            if (pos < line.Length && (line[pos] == '-' || line[pos] == '+')) pos++;
            while (pos < line.Length && (char.IsDigit(line[pos]) || line[pos] == '.' || line[pos] == ',')) pos++;
            return pos;
        }

        /// <summary>
        /// Z and A are read as the second coordinate as well; only the first of Y, Z or A on a line
        /// is used.
        /// </summary>
        private static readonly char[] YzChars = { 'Y', 'Z', 'A' };

        /// <summary>
        /// Finds the first X, first Y/Z/A, first S and first F, sorts them by position, and reads
        /// each value up to the next token. The stack buffer holds four entries because each lookup
        /// adds at most one. Missing axes keep their previous values, and values are stored as
        /// written regardless of travelMode.
        /// </summary>
        private void ParseStraight(string line)
        {
            // Encontrar posições de todos os tokens de uma vez usando spans
            Span<(char token, int pos)> tokens = stackalloc (char, int)[4];
            int tokenCount = 0;

            int xPos = line.IndexOf('X');
            int yPos = line.IndexOfAny(YzChars);
            int sPos = line.IndexOf('S');
            int fPos = line.IndexOf('F');

            if (xPos != -1) tokens[tokenCount++] = ('X', xPos);
            if (yPos != -1) tokens[tokenCount++] = ('Y', yPos);
            if (sPos != -1) tokens[tokenCount++] = ('S', sPos);
            if (fPos != -1) tokens[tokenCount++] = ('F', fPos);

            // Ordenar tokens por posição (insertion sort - otimizado para poucos elementos)
            for (int i = 1; i < tokenCount; i++)
            {
                var key = tokens[i];
                int j = i - 1;
                while (j >= 0 && tokens[j].pos > key.pos)
                {
                    tokens[j + 1] = tokens[j];
                    j--;
                }
                tokens[j + 1] = key;
            }

            // Processar tokens ordenados
            int nextPos = 0;
            int valueLength = 0;

            for (int i = 0; i < tokenCount; i++)
            {
                char token = tokens[i].token;
                int pos = tokens[i].pos;

                nextPos = pos + 1; // Pular o token

                // Calcular comprimento do valor
                if (i < tokenCount - 1)
                {
                    // Worked example for "G1X10Y-5S300F1500": X at 2 and Y at 5 give "10"; Y at 5
                    // and S at 8 give "-5", stored as 5; S at 8 and F at 12 give "300". F only
                    // bounds S and is never read.
                    valueLength = tokens[i + 1].pos - pos - 1;
                }
                else
                {
                    // The last token has no following token, so FindNumberEnd decides where its
                    // number ends.
                    valueLength = 0; // último token, buscar até fim ou próximo token
                }

                if (token == 'X')
                {
                    if (valueLength > 0)
                    {
                        PLine.posX = float.Parse(line.Substring(nextPos, valueLength), CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        int numEnd = FindNumberEnd(line, nextPos);
                        PLine.posX = float.Parse(line.Substring(nextPos, numEnd - nextPos), CultureInfo.InvariantCulture);
                    }
                }

                if (token == 'Y')
                {
                    if (valueLength > 0)
                    {
                        PLine.posY = float.Parse(line.Substring(nextPos, valueLength), CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        int numEnd = FindNumberEnd(line, nextPos);
                        PLine.posY = float.Parse(line.Substring(nextPos, numEnd - nextPos), CultureInfo.InvariantCulture);
                    }
                    if (_flipY)
                    {
                        PLine.posY *= -1;
                    }
                }

                // An S value on a move line switches between None and _lastMode, the same as an
                // S-only line.
                if (token == 'S')
                {
                    if (valueLength > 0)
                    {
                        PLine.intensity = float.Parse(line.Substring(nextPos, valueLength), CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        int numEnd = FindNumberEnd(line, nextPos);
                        PLine.intensity = float.Parse(line.Substring(nextPos, numEnd - nextPos), CultureInfo.InvariantCulture);
                    }
                    if (PLine.intensity == 0)
                    {
                        PLine.mode = GcodeMode.None;
                    }
                    else
                    {
                        PLine.mode = _lastMode;
                    }
                }
                valueLength = 0; // resetar para próxima iteração
            }

            // The list holds this object, so a new copy replaces PLine before later lines mutate
            // the state.
            PreviewLines.Add(PLine);

            PLine = new PreviewLine(
                PLine.travelMode,
                PLine.mode,
                PLine.posX,
                PLine.posY,
                PLine.tokI,
                PLine.tokJ,
                PLine.tokG,
                PLine.intensity,
                PLine.LayerId
            );
        }

        private void ParseArc(string line)
        {

        }
    }
}
