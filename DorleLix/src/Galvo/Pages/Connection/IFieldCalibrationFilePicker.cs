using System.Threading.Tasks;
using Avalonia.Platform.Storage;

namespace DorleLix.Modules.Galvo.Pages.Connection;

/// <summary>
/// Escolha de arquivos da calibração de campo: devolve o caminho local, ou null se cancelada.
/// </summary>
public interface IFieldCalibrationFilePicker
{
    Task<string?> PickOpenAsync(FilePickerOpenOptions options);

    Task<string?> PickSaveAsync(FilePickerSaveOptions options);
}
