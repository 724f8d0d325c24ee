using System.Security.Cryptography;
using Newtonsoft.Json;

namespace DorleLix.Modules.Galvo.Calibration;

/// <summary>
/// Estado portável de uma sessão de calibração "em campo":
/// a spec da grade + os parâmetros de disparo com que o gabarito é gerado, e a
/// geometria da máquina montada pela GUI (inversão/espelho/offset). É uma foto
/// serializável (<c>calibration-session.json</c>) gravada no diretório de trabalho.
/// </summary>
public sealed class FieldCalibrationSession
{
    public const string FileName = "calibration-session.json";

    /// <summary>
    /// GridSize is the column count, and it is also the row count while GridRows is null.
    /// </summary>
    public int GridSize { get; set; } = 25;
    public double PitchMm { get; set; } = 7.5;

    /// <summary>Raio da marca de cada ponto, em mm.</summary>
    public double MarkRadiusMm { get; set; } = 1.0;

    /// <summary>
    /// Linhas da grade. <c>null</c> = quadrada; um valor = grade de
    /// <c>GridSize</c> colunas × <c>GridRows</c> linhas.
    /// </summary>
    public int? GridRows { get; set; }

    /// <summary>Potência dos pontos no G-code gerado, em %.</summary>
    public double PowerPercent { get; set; } = 50.0;

    /// <summary>Velocidade de deslocamento dos pontos, em mm/s.</summary>
    public double SpeedMmPerSecond { get; set; } = 50.0;

    /// <summary>A spec da grade montada daqui — o que o gerador de G-code consome.</summary>
    [JsonIgnore]
    public CalibrationPattern Pattern => new(GridSize, PitchMm, MarkRadiusMm,
        1.0, GridRows);

    /// <summary>
    /// Inversão/espelho/offset/correção de escala da máquina montada pela GUI.
    /// </summary>
    public MachineGeometry? Geometry { get; set; }

    /// <summary>
    /// Newtonsoft builds the session through this constructor, so properties missing from an older
    /// file keep the initializer defaults (25 points, 7.5 mm pitch, 50 % power, 50 mm/s).
    /// </summary>
    public FieldCalibrationSession() { }

    /// <summary>
    /// Cópia do <c>.cor</c> de base desta sessão, guardada no diretório da sessão por
    /// <see cref="SnapshotBaseCorrection"/>.
    /// </summary>
    [JsonProperty]
    public string? BaseCorrectionPath { get; set; }

    /// <summary>
    /// Caminho do <c>.cor</c> de onde <see cref="BaseCorrectionPath"/> foi copiado.
    /// </summary>
    public string? BaseCorrectionSource { get; set; }

    /// <summary>
    /// Nome do arquivo de onde a base foi copiada.
    /// </summary>
    public string? BaseCorrectionName { get; set; }

    /// <summary>
    /// Hash MD5 (hex maiúsculo) do <c>.cor</c> de origem, tirado na hora da cópia —
    /// identifica a versão da base.
    /// </summary>
    public string? BaseCorrectionMd5 { get; set; }

    /// <summary>
    /// BitsPerMm do <c>.cor</c> de origem, carimbado no snapshot.
    /// </summary>
    public double? BaseBitsPerMm { get; set; }

    /// <summary>
    /// Instante em que o gabarito desta sessão foi gerado.
    /// </summary>
    public DateTime? TemplateCreatedAt { get; set; }

    /// <summary>
    /// Deslocamento da grade na mesa, em mm. Padrão (0, 0).
    /// </summary>
    public double TemplateShiftXMm { get; set; }

    /// <summary>
    /// Y counterpart of the shift above, also 0 when absent.
    /// </summary>
    public double TemplateShiftYMm { get; set; }

    /// <summary>
    /// Indica que o deslocamento acima foi obtido sobre a placa da calibração de produção.
    /// </summary>
    public bool BasePlateAligned { get; set; }

    /// <summary>
    /// Fatores de escala X e Y do scanner. <c>null</c> = sem medida derivada do scan.
    /// </summary>
    public double? ScannerScaleX { get; set; }
    /// <summary>
    /// Y factor; null here likewise means no scan-derived measure.
    /// </summary>
    public double? ScannerScaleY { get; set; }

    /// <summary>
    /// DPI do scan que derivou as escalas acima.
    /// </summary>
    public double? ScannerScaleDpi { get; set; }

    /// <summary>
    /// Decisão do operador nesta calibração: <c>true</c> = encaixar a grade de
    /// calibração sobre a placa de produção; <c>false</c> = grade solta (o padrão).
    /// </summary>
    public bool AlignToProductionPlate { get; set; }

    /// <summary>
    /// Carrega a sessão do workdir. Arquivo ausente ou ilegível = sessão em branco
    /// (a GUI mostra os defaults e deixa salvar).
    /// </summary>
    public static FieldCalibrationSession Load(string directory)
    {
        // Any exception, from reading or from parsing, falls through to the blank session and is
        // not reported anywhere.
        try
        {
            var path = Path.Combine(directory, FileName);
            // A file holding only the JSON literal null deserializes to null, hence the fallback.
            if (File.Exists(path))
                return JsonConvert.DeserializeObject<FieldCalibrationSession>(File.ReadAllText(path)) ?? new FieldCalibrationSession();
        }
        catch (Exception)
        {
            // sessão corrompida não pode travar a abertura da tela; começa em branco.
        }
        return new FieldCalibrationSession();
    }

    public void Save(string directory)
    {
        // Creates the workdir on the first save. An existing session file is overwritten, and
        // Pattern is not written because it is JsonIgnore.
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, FileName);
        File.WriteAllText(path, JsonConvert.SerializeObject(this, Formatting.Indented));
    }

    /// <summary>
    /// Copia o <c>.cor</c> de origem para o diretório como <c>base-yyyyMMdd-HHmmss.cor</c>
    /// e registra na sessão o caminho da cópia, a origem, o hash e a escala da base.
    /// </summary>
    public void SnapshotBaseCorrection(string directory, string sourcePath, DateTime now)
    {
        var cor = CorrectionFile.Load(sourcePath); // falha aqui = não é .cor válido → nada a guardar
        // The directory is created only after the source has parsed as a .cor.
        Directory.CreateDirectory(directory);

        // The name has one-second resolution. Two snapshots taken within the same second get the
        // same name, and the second copy overwrites the first.
        var name = $"base-{now:yyyyMMdd-HHmmss}.cor";
        var dest = Path.Combine(directory, name);
        File.Copy(sourcePath, dest, overwrite: true);

        // These fields are set only after the copy succeeds, so a failed copy leaves the
        // previously recorded snapshot in place.
        BaseCorrectionPath = dest;
        BaseCorrectionSource = sourcePath;
        BaseCorrectionName = Path.GetFileName(sourcePath);
        // The hash is read from the source path again after the copy, not from the copied file.
        BaseCorrectionMd5 = Md5Of(sourcePath);
        BaseBitsPerMm = cor.BitsPerMm;
    }

    /// <summary>Hash MD5 do arquivo, hex maiúsculo.</summary>
    public static string Md5Of(string path) =>
        Convert.ToHexString(MD5.HashData(File.ReadAllBytes(path)));
}
