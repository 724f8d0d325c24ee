using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Avalonia.Controls;
using static DorleLix.Modules.Shared.Utils.Common;
using DorleLix.Modules.Shared.Features.Svg.SvgGcodeConverter;
using DorleLix.Modules.Shared.Features.Tutorial;

namespace DorleLix.Modules.Shared.Utils
{
  /// <summary>
  /// Singleton owning settings.json. It loads with fallbacks, saves atomically, and can block
  /// saving so an unreadable file is never replaced by defaults.
  /// </summary>
  public class SettingsManager
  {
    /// <summary>
    /// Root of settings.json. Property names are the JSON keys, so renaming one silently resets its
    /// value. Keys absent from the file keep the initializers below.
    /// </summary>
    public class Settings
    {
      public AppSettings AppSettings { get; set; } = new AppSettings();
      public GCodeSettings GCodeSettingsCartesian { get; set; } = new GCodeSettings();
      public GCodeSettings GCodeSettingsGalvo { get; set; } = new GCodeSettings();

      /// <summary>
      /// Legado - lido só para migrar para GCodeSettingsCartesian/GCodeSettingsGalvo.
      /// JsonIgnore(WhenWritingNull) garante que settings.json novos não persistam esse campo.
      /// </summary>
      [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
      [Obsolete("Legado - lido só para migrar para GCodeSettingsCartesian/GCodeSettingsGalvo.")]
      public GCodeSettings? GCodeSettings { get; set; }
      public ControllerSettings ControllerSettings { get; set; } = new ControllerSettings();
      public ConnectionSettings ConnectionSettings { get; set; } = new ConnectionSettings();
      public CartesianSettings CartesianSettings { get; set; } = new CartesianSettings();
      public GalvoSettings GalvoSettings { get; set; } = new GalvoSettings();
      public AccountSettings AccountSettings { get; set; } = new AccountSettings();
      public PluginsSettings PluginsSettings { get; set; } = new PluginsSettings();
      public ConveyorSettings ConveyorSettings { get; set; } = new ConveyorSettings();
    }

    public class ConveyorSettings
    {
      public int SelectedConveyorSpeedHz { get; set; } = 800;
      public int InitialSettleDelayMs { get; set; } = 100;
      public int StabilizationTimeoutMs { get; set; } = 1600;
      public int StableFrameCount { get; set; } = 5;
      public double MaxStableCentroidDriftPx { get; set; } = 3.0;
      public bool Uncontrolled { get; set; } = true;
      public double DetectionMarginPercent { get; set; } = 25;
    }

    public class PluginsSettings
    {
      public RecraftPluginSettings Recraft { get; set; } = new();
      public Dictionary<string, string> SegredosPorPlugin { get; set; } = new();
      public List<string> PastasDeDesenvolvimento { get; set; } = new();
    }

    public class RecraftPluginSettings
    {
      public bool ShowWorkspaceButton { get; set; } = false;
      public string ProtectedApiTokenBlob { get; set; } = string.Empty;
    }

    public class AccountSettings
    {
      public string ProtectedSessionBlob { get; set; } = string.Empty;

      /// <summary>
      /// Legado - lido só para migrar para ProtectedSessionBlob.
      /// </summary>
      [Obsolete("Legado - lido só para migrar para ProtectedSessionBlob.")]
      public string? ApoloToken { get; set; } = string.Empty;

      [Obsolete("Legado - lido só para migrar para ProtectedSessionBlob.")]
      public string? ApoloUserName { get; set; } = string.Empty;

      [Obsolete("Legado - lido só para migrar para ProtectedSessionBlob.")]
      public string? ApoloUserEmail { get; set; } = string.Empty;
    }

    // Class to represent application configuration settings
    public class AppSettings
    {
      public WindowState EstadoDaJanela { get; set; } = WindowState.Maximized;
      public string PreferredTheme { get; set; } = "Light";
      public float? PotenciaDisparo { get; set; } = 25.0f;
      public string EnderecoBaseRede { get; set; } = "";
      /// <summary>
      /// Se true, o campo EnderecoBaseRede é tratado como valor cadastrado manualmente
      /// e tem prioridade sobre o último endereço válido automático.
      /// </summary>
      public bool EnderecoBaseRedeManual { get; set; } = false;

      // When true, the app will attempt to re-establish the last connected galvo device at startup.
      public bool ReestabelecerConexaoGalvoAoAbrirPrograma { get; set; } = true;
      // When true, the app will refresh connected devices at startup.
      public bool BuscarMaquinasAutomaticamenteAoAbrirPrograma { get; set; } = true;
      // Startup aim and preview behaviour.
      public string StartupChoice { get; set; } = "Ask"; // "Ask" | "FirstLine" | "LastLine"
      public string StartupLine { get; set; } = ""; // serialized StartAimType (JSON @type + value)
      public bool MostrarContornoTodosObjetos { get; set; } = false;
      // When true, objects render with a light-blue highlight (writer onion-skin style).
      public bool MostrarPreenchimentoTodosObjetos { get; set; } = false;
      // When true, the selected object gets the writer onion-skin color full-stroke.
      public bool MostrarDestaqueDoObjeto { get; set; } = true;
      // Metric cursor step options for simple and long arrow presses.
      public double PassoSetasMm { get; set; } = 0.1;
      public double PassoLongoSetasMm { get; set; } = 1d;
      // Palette of color swatches shown by the per-layer color picker (persisted).
      public List<string> CoresCamadas { get; set; } = new List<string>();

      // TutorialInicialVisto = true  => primeira inicializacao; abre a janela e marca como false.
      // TutorialInicialVisto = false => abre normalmente por status bar.
      // TutorialInicialVisto = null  => instalacoes antigas cujo settings.json e reescrito com false,
      //                                 preservando o comportamento para quem ja usava o app.
      public bool? TutorialInicialVisto { get; set; } = null;

      public bool VerificarAtualizacoesAutomaticamente { get; set; } = true;
      public string CanalAtualizacao { get; set; } = "stable";
    }

    // Class for G-code configuration settings (shared between Cartesian/Galvo)
    public class GCodeSettings
    {
      /// <summary>
      /// Nullable numbers may be stored as JSON null. Readers must handle null, not only the
      /// default.
      /// </summary>
      public float? DefaultPotency { get; set; } = 50.0f;
      public int? DefaultVelocity { get; set; } = 50;
      public bool EixoRotativo { get; set; } = false;
      public bool AceleracaoDinamica { get; set; } = false;
      public bool LimitarVelocidadeCorte { get; set; } = false;
      public int? VelocidadeMaximaCorte { get; set; } = 100;
      public bool LimitarVelocidadeContorno { get; set; } = false;
      public int? VelocidadeMaximaContorno { get; set; } = 100;
      public bool LimitarAjusteLinha { get; set; } = false;
      public float? AjusteLinha { get; set; } = 0.0f;
      public bool UtilizarOverscanning { get; set; } = false;
      public float? Overscanning { get; set; } = 0.0f;
      public GCodeCommon.GcodeMode DefaultMode { get; set; } = GCodeCommon.GcodeMode.Preenchimento;
      public GCodeCommon.RasterMode DefaultFillingType { get; set; } = GCodeCommon.RasterMode.PretoEBranco;
      public float? ResolucaoHorizontalPreenchimentoMm { get; set; } = 0.01f;
      public int? DefaultPasses { get; set; } = 1;
      public GCodeCommon.RasterResolution DefaultFillingResolution { get; set; } = GCodeCommon.RasterResolution.Media;
      /// <summary>
      /// Computed from the Media preset, matching the default DefaultFillingResolution.
      /// </summary>
      public float? DefaultFillingLineSpacingMm { get; set; } = GCodeCommon.GetPresetLineSpacingMm(GCodeCommon.RasterResolution.Media);
      // Threshold padrao (0-255) aplicado em objetos BITMAP.
      public int? ThresholdPadrao { get; set; } = 250;
      // Angulo(s) de hachura default para modos raster/cross-hatch.
      public float? DefaultFillingAngleDeg { get; set; } = 0f;
      public float? DefaultFillingAngle2Deg { get; set; } = 90f;
      public bool DefaultCrossHatchEnabled { get; set; } = false;
      /// <summary>
      /// No initializer, so a missing key reads as 0.
      /// </summary>
      public double GalvoPieceThicknessMm { get; set; }
      // Controls whether generation follows the visual layer order (shapes first) or groups by operation type.
      public bool OrdenarGeracaoPorTipoOperacao { get; set; } = true;
      // When true, G-code generation uses only selected objects instead of the whole project.
      public bool GerarSomenteObjetosSelecionados { get; set; } = true;
    }

    // Class representing Cartesian-specific configuration settings
    public class CartesianSettings
    {
      public float? AreaWidth { get; set; } = 600.0f;
      public float? AreaHeight { get; set; } = 400.0f;
      public bool UseMachineWorkArea { get; set; } = true;
      public bool MostrarPosicaoAtual { get; set; } = true;
      public float? TamanhoCruzPosicaoMm { get; set; } = 5.0f;
      public float? EspessuraCruzPosicaoMm { get; set; } = 0.5f;
      public string CorCruzPosicao { get; set; } = "#009EE2";
      public bool ExecutarViaStreamingUsb { get; set; } = false;
      public bool IniciarNaOrigemDoObjeto { get; set; } = false;
      public bool EixoRotativo { get; set; } = false;
      public int? VelocidadeEixoRotativoMmMin { get; set; } = 5000;
    }

    // Class representing Galvo-specific configuration settings
    public class GalvoSettings
    {
      public float? AreaWidth { get; set; } = 200.0f;
      public float? AreaHeight { get; set; } = 200.0f;
      public bool UseMachineWorkArea { get; set; } = true;
      // Default galvo workflow setting for auto-centering SVG content in the editor viewport.
      public bool CentralizarSvgAoAbrir { get; set; } = false;
      public ExecutionPanelSettings ExecutionPanel { get; set; } = new ExecutionPanelSettings();
    }

    public class ExecutionPanelSettings
    {
      public string SelectedTemplateName { get; set; } = string.Empty;
      public int SelectedObjectRank { get; set; } = 1;
      public double CameraOpacity { get; set; } = 0.7;
      public double ContourOpacity { get; set; } = 1.0;
      public bool UseCalibration { get; set; } = true;
      public bool ApplyAutoRotation { get; set; } = true;
      public string SelectedRotationReference { get; set; } = string.Empty;
      public double? ManualX { get; set; } = 0.0;
      public double? ManualY { get; set; } = 0.0;
      public double? ManualAngle { get; set; } = 0.0;
      public double? ManualScale { get; set; } = 1.0;
      public double AutoRotationMagnitudeCorrection { get; set; } = 0.0;
      public bool BeltActive { get; set; } = false;
      public bool ContinuousConveyor { get; set; } = false;
      public int Quantity { get; set; } = 1;
      public double MinWidthMm { get; set; } = 0.0;
      public double MinHeightMm { get; set; } = 0.0;
      public bool UseTemplateForConveyor { get; set; } = true;
    }

    // Class representing connection-related settings
    public class ConnectionSettings
    {
      /// <summary>
      /// The JSON key stays "EspBluetoothEnabled" so existing files still bind to this property.
      /// Changing the attribute resets the stored value.
      /// </summary>
      [JsonPropertyName("EspBluetoothEnabled")]
      public bool EspBluetoothAutoConnect { get; set; } = false;
      public bool Usb { get; set; } = true;
      public bool WiFi { get; set; } = true;
      public string UltimoConectadoUsb { get; set; } = string.Empty;
      public List<string> UltimosEncontradosUsb { get; set; } = new List<string>();
      public string UltimoConectadoWiFi { get; set; } = string.Empty;
      public List<string> UltimosEncontradosWiFi { get; set; } = new List<string>();
      /// <summary>
      /// Último tipo de conexão da mesa cartesiana: "USB" ou "WiFi".
      /// Usado para reconectar com o mesmo tipo ao reabrir a janela.
      /// </summary>
      public string UltimoTipoConexaoCartesiano { get; set; } = string.Empty;

      /// <summary>
      /// Último galvo conectado (endereço IP).
      /// Usado para mostrar "Conectado automaticamente" na janela de conexão Galvo.
      /// </summary>
      public string UltimoConectadoGalvoAddress { get; set; } = string.Empty;

      /// <summary>
      /// Último galvo conectado (modelo). Usado em conjunto com UltimoConectadoGalvoAddress.
      /// </summary>
      public string UltimoConectadoGalvoModel { get; set; } = string.Empty;

      public string EspBluetoothAddress { get; set; } = string.Empty;
      public string EspBluetoothName { get; set; } = string.Empty;
    }

    // Class representing HBird card manager configuration settings
    public class ControllerSettings
    {
      public float? MarkOffsetX { get; set; } = 0.0f;
      public float? MarkOffsetY { get; set; } = 0.0f;
      public float? LightOffsetX { get; set; } = 0.0f;
      public float? LightOffsetY { get; set; } = 0.0f;
      public bool UseMarkOffsetsForLight { get; set; } = true;
      public bool LightModeLimits { get; set; } = true;
    }

    /// <summary>
    /// Fixed when the type initializes. The .bak and .tmp paths derive from it.
    /// </summary>
    private static readonly string FilePath = CaminhosArquivos.UserSettings;
    /// <summary>
    /// True only after a failed load whose unreadable file couldn't be copied aside. While set,
    /// Save does nothing. Only a later successful Load clears it.
    /// </summary>
    private bool _saveBlocked;
    private readonly object _saveLock = new object();

    private static string BackupPath => FilePath + ".bak";

    private static readonly Lazy<SettingsManager> lazy =
        new Lazy<SettingsManager>(() => new SettingsManager());

    public static SettingsManager Instance => lazy.Value;

    public Settings UserSettings { get; private set; } = new Settings();

    // Private constructor to prevent instantiation
    private SettingsManager()
    {
    }

    /// <summary>
    /// Grava as configurações de forma atômica: escreve em arquivo temporário,
    /// força flush no disco e substitui o arquivo original.
    /// </summary>
    public void Save(Settings userSettings)
    {
      // Serializes saves so two calls never write the same .tmp file at once.
      lock (_saveLock)
      {
        if (_saveBlocked)
        {
          return;
        }

        var tempPath = FilePath + ".tmp";
        try
        {
          var options = new JsonSerializerOptions { WriteIndented = true };
          // A serialization failure throws here, before any file is opened.
          var json = JsonSerializer.Serialize(UserSettings, options);

          using (var stream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
          using (var writer = new StreamWriter(stream))
          {
            writer.Write(json);
            writer.Flush();
            // Flush(true) forces the bytes to disk before the swap, so the replaced file is never
            // an unwritten one.
            stream.Flush(true);
          }

          if (File.Exists(FilePath))
          {
            // Swaps the new file in and keeps the previous one as .bak in one call. That .bak is
            // Load's second source.
            File.Replace(tempPath, FilePath, BackupPath, ignoreMetadataErrors: true);
          }
          else
          {
            // First save: there is nothing to replace and no .bak is produced yet.
            File.Move(tempPath, FilePath);
          }
        }
        catch (Exception ex)
        {
          // Failures are only logged and callers get no signal. The temp file is removed
          // best-effort.
          Console.WriteLine("Erro ao salvar configurações: " + ex.Message);
          try { File.Delete(tempPath); } catch { }
        }
      }
    }

    /// <summary>
    /// Carrega as configurações. A ordem de origem é: settings.json -> settings.json.bak ->
    /// arquivo legado na pasta temporária. Se tudo falhar, preserva o arquivo ilegível e
    /// bloqueia o próximo Save, evitando sobrescrever credenciais com defaults.
    /// </summary>
    public void Load()
    {
      // Registra a primeira-run antes de qualquer leitura, para não criar o settings.json
      // vazio antes da checagem de "settings.json existia?" e virar Apolo no primeiro run.
      var firstRunResolved =
          File.Exists(FilePath) || File.Exists(BackupPath) || File.Exists(CaminhosArquivos.UserSettingsLegadoTemp);

      // The legacy temp-folder file is read only when neither settings.json nor .bak exists. A
      // damaged current file therefore falls back to .bak, never to legacy data.
      var sources = (File.Exists(FilePath) || File.Exists(BackupPath))
          ? new[] { FilePath, BackupPath }
          : new[] { CaminhosArquivos.UserSettingsLegadoTemp };

      foreach (var source in sources)
      {
        // Either file may be missing here. Try the next source.
        if (!File.Exists(source))
        {
          continue;
        }

        // The first readable source wins. A file holding the JSON literal null counts as
        // unreadable.
        if (TryRead(source, out var loaded) && loaded != null)
        {
          // Migration and tutorial resolution run before the object is published, so UserSettings
          // never exposes the legacy shape.
          MigrarGCodeSettingsLegado(loaded);
          TutorialFirstRun.Resolve(loaded.AppSettings, firstRunResolved);
          UserSettings = loaded;
          // A successful read lifts any block left by an earlier failed load.
          _saveBlocked = false;

          // Migra do backup ou da pasta temporária para o caminho estável.
          if (source != FilePath)
          {
            // Copies the current (unreadable) file aside before Save overwrites it with the
            // recovered data. UserSettings must already be assigned above, since that is what gets
            // written.
            PreservarArquivoIlegivel(FilePath);
            Save(UserSettings);
          }

          return;
        }
      }

      // No source was readable. The existing file is kept as a copy. If that copy fails, saving is
      // blocked so defaults can't overwrite it. With no settings.json, saving stays allowed.
      if (File.Exists(FilePath))
      {
        _saveBlocked = !PreservarArquivoIlegivel(FilePath);
      }

      // UserSettings is still what it was before this call, which is defaults on the first call.
      TutorialFirstRun.Resolve(UserSettings.AppSettings, firstRunResolved);
    }

    /// <summary>
    /// Up to 5 attempts 100 ms apart, only for IOException (including a file that vanished or is
    /// locked). Parse errors fail at once. The worst case adds about 500 ms per source.
    /// </summary>
    private static bool TryRead(string path, out Settings? settings)
    {
      settings = null;
      for (var attempt = 0; attempt < 5; attempt++)
      {
        try
        {
          var json = File.ReadAllText(path);
          var loaded = JsonSerializer.Deserialize<Settings>(json);
          if (loaded == null)
          {
            return false;
          }

          settings = loaded;
          return true;
        }
        catch (IOException ex)
        {
          Console.WriteLine($"Erro ao carregar configurações ({path}): {ex.Message}");
          System.Threading.Thread.Sleep(100);
        }
        catch (Exception ex)
        {
          Console.WriteLine($"Erro ao carregar configurações ({path}): {ex.Message}");
          return false;
        }
      }

      return false;
    }

    private static bool PreservarArquivoIlegivel(string path)
    {
      // A missing file counts as preserved, so it never blocks saving.
      if (!File.Exists(path))
      {
        return true;
      }

      try
      {
        // Uses local time to the second. Two copies within the same second overwrite each other.
        var backupCorrompido = $"{path}.ilegivel-{DateTime.Now:yyyyMMdd-HHmmss}";
        File.Copy(path, backupCorrompido, overwrite: true);
        return true;
      }
      catch (Exception ex)
      {
        Console.WriteLine("Erro ao preservar configurações ilegíveis: " + ex.Message);
        return false;
      }
    }

    /// <summary>
    /// Runs only when the legacy key was present. It overwrites both the Cartesian and Galvo
    /// profiles with separate copies of it, then nulls the legacy field so WhenWritingNull drops it
    /// on the next save.
    /// </summary>
    private static void MigrarGCodeSettingsLegado(Settings settings)
    {
      // A migração é feita em memória sobre as configurações carregadas.
      var legado = settings.GCodeSettings;
      if (legado == null)
      {
        return;
      }

      settings.GCodeSettingsCartesian = Clonar(legado);
      settings.GCodeSettingsGalvo = Clonar(legado);
      settings.GCodeSettings = null;
    }

    /// <summary>
    /// A JSON round trip gives a deep copy, so the two profiles never share one instance. Only
    /// members System.Text.Json serializes are carried over.
    /// </summary>
    private static GCodeSettings Clonar(GCodeSettings source)
    {
      var json = JsonSerializer.Serialize(source);
      return JsonSerializer.Deserialize<GCodeSettings>(json) ?? new GCodeSettings();
    }
  }
}
