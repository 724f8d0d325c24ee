using System.IO;
using static DorleLix.Modules.Shared.Services.Machine.Utils.Enums;
using static DorleLix.Modules.Shared.Utils.Common;

namespace DorleLix.Modules.Shared.Features.Svg
{
    public partial class SvgModuleFacade
    {
        /// <summary>
        /// Abre um SVG do usuário: copia o original para a pasta temporária do módulo, formata
        /// (camadas e parâmetros) e ajusta o documento à área da máquina. Com
        /// <paramref name="fitContentToArea"/>, um desenho maior que a área é reduzido para caber.
        /// </summary>
        public SvgModuleFacade(int id, string svgPath, MachineType machineType, bool fitContentToArea = false)
        {
            Id = id;
            OriginalSvgPath = svgPath;
            _tempRootDirectory = CaminhosDiretorios.SvgTempPorModo(machineType);
            InitializeObject();
            // A reused id must not inherit the files of the document that had it before.
            ClearDirectory(BaseTempDirectory);

            // The source may be a generated file the caller discards right after, so the module
            // works only on its own copies.
            CopyFile(svgPath, TempSvgPath);
            CopyFile(svgPath, TempFormattedSvgPath);
            (OriginalOffsetX, OriginalOffsetY) = TryComputeOriginalOffsetMm(TempSvgPath);

            bool preservePosition = ShouldPreserveDocumentPosition(machineType);
            Formatter.FormatSvg(preservePosition);
            if (fitContentToArea)
                ScaleContentToCanvasArea(machineType);
            FitDocumentToCanvasArea(machineType, preservePosition);
            RefreshPreviewSvgFile();
            Save();
        }

        /// <summary>
        /// Abre um G-code pronto como item da lista de G-codes; <paramref name="isGcode"/> só
        /// distingue esta forma da do SVG.
        /// </summary>
        public SvgModuleFacade(int id, string gcodePath, bool isGcode, MachineType machineType)
        {
            Id = id;
            OriginalSvgPath = gcodePath;
            _tempRootDirectory = CaminhosDiretorios.GcodeTempPorModo(machineType);
            InitializeObject();
            ClearDirectory(BaseTempDirectory);

            CopyFile(gcodePath, TempGcodePath);
            CopyFile(gcodePath, TempModifiedGcodePath);
            Gcode = File.Exists(TempGcodePath) ? File.ReadAllText(TempGcodePath) : string.Empty;
            Save();
        }

        /// <summary>
        /// Restaura um módulo salvo por <see cref="Save"/>, sobre os arquivos que ficaram na sua
        /// pasta temporária.
        /// </summary>
        public SvgModuleFacade(SvgModuleData data)
        {
            Id = data.Id;
            OriginalSvgPath = data.OriginalSvgPath;
            _tempRootDirectory = data.TempRootDirectory;
            InitializeObject();

            // InitializeObject resets these, so the saved values go in after it.
            if (!string.IsNullOrWhiteSpace(data.Name))
                Name = data.Name;
            GcodePreview = data.GcodePreview ?? GcodePreview;
            CanvasOffsetX = data.CanvasOffsetX;
            CanvasOffsetY = data.CanvasOffsetY;
            OriginalOffsetX = data.OriginalOffsetX;
            OriginalOffsetY = data.OriginalOffsetY;

            if (File.Exists(TempFormattedSvgPath))
            {
                Formatter.OpenFile();
                Formatter.ReadAllLayerParameters();
                RefreshPreviewSvgFile();
            }
            if (File.Exists(TempGcodePath))
                Gcode = File.ReadAllText(TempGcodePath);
        }
    }
}
