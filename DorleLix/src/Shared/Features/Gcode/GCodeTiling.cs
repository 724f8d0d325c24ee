/*
 * Data shapes for copying a job's G-code into a rows × columns grid of tiles. There is a layout, a
 * result carrying either a failure code or the generated G-code with one tile's size, and
 * Portuguese wording for each failure code.
 */
namespace DorleLix.Modules.Shared.Features.Gcode;

/// <summary>The replicated sheet as a grid.</summary>
public sealed record GCodeTileLayout(int Rows, int Columns, double GapMm)
{
    /// <summary>
    /// 50 rows by 50 columns gives 2500, the ceiling named in the InvalidGrid message.
    /// </summary>
    public int TileCount => Rows * Columns;
}

public sealed record GCodeTileResult(
    GCodeTileFailure Failure,
    string Gcode,
    GCodeTileLayout Layout,
    double TileWidthMm,
    double TileHeightMm)
{
    /// <summary>
    /// A result counts as successful only when no failure code is set.
    /// </summary>
    public bool Succeeded => Failure == GCodeTileFailure.None;

    /// <summary>The full sheet's outer measure: each direction once the gap is added back.</summary>
    public double TotalWidthMm => TileWidthMm * Layout.Columns + Layout.GapMm * (Layout.Columns - 1);
    /// <summary>
    /// Gaps fall only between tiles, so there is one fewer than the count: three 20 mm rows with a
    /// 5 mm gap make 20×3 + 5×2 = 70 mm.
    /// </summary>
    public double TotalHeightMm => TileHeightMm * Layout.Rows + Layout.GapMm * (Layout.Rows - 1);
}

/// <summary>Wording for a tiling refusal.</summary>
public static class GCodeTileMessages
{
    /// <summary>
    /// Text only, with no checks of its own. Any code not listed, None included, falls to the
    /// generic refusal.
    /// </summary>
    public static string Describe(GCodeTileFailure failure) => failure switch
    {
        GCodeTileFailure.InvalidGrid =>
            "Use de 1 a 50 linhas e colunas (no máximo 2500 ladrilhos) e um vão de zero ou mais.",
        GCodeTileFailure.NoArtwork =>
            "Este Trabalho não tem nenhuma linha de gravação para repetir.",
        GCodeTileFailure.RelativeMoves =>
            "Este Trabalho usa coordenadas relativas (G91) e não pode ser replicado em ladrilhos.",
        GCodeTileFailure.UnsupportedCoordinateCommand =>
            "Este Trabalho muda o sistema de coordenadas (G92, G28, G10...), então não dá para deslocar o desenho com segurança.",
        GCodeTileFailure.AmbiguousStart =>
            "O primeiro movimento do desenho não diz de onde parte, então as cópias não teriam um ponto de partida definido.",
        GCodeTileFailure.TooLarge =>
            "A grade pedida geraria um arquivo grande demais. Reduza as linhas ou as colunas.",
        GCodeTileFailure.BrokenTiling =>
            "A marcação de ladrilhos deste Trabalho foi alterada à mão e não dá para desfazer. Importe o arquivo original de novo.",

        _ => "Não foi possível replicar o Trabalho em ladrilhos."
    };
}
