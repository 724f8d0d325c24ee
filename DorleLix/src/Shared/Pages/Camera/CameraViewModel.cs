/*
 * Saves camera settings through the camera service in two ways: all settings when the command
 * runs, or only changed ones when the detection screen is left. The outcome is reported through
 * the success and warning toast events. Both paths share the IsSaving flag. It disables the
 * command while set, and it makes an automatic save return early. Each path clears the flag in
 * finally, even after an exception.
 */
using System;
using System.Reactive;
using System.Threading.Tasks;
using DorleLix.Modules.Shared.Pages.Camera.Components;
using DorleLix.Modules.Shared.Services.Camera;
using DorleLix.Modules.Shared.Utils;
using DorleLix.Modules.Shared.ViewModels;
using ReactiveUI;

namespace DorleLix.Modules.Shared.Pages.Camera;

public class CameraViewModel : ViewModelBase
{
    private readonly ICameraService _cameraService;
    private bool _isSaving;
    public event Action<string>? ToastRequested;
    public event Action<string>? WarningToastRequested;

    public bool IsSaving
    {
        get => _isSaving;
        set => this.RaiseAndSetIfChanged(ref _isSaving, value);
    }

    public ReactiveCommand<Unit, Unit> SaveSettingsCommand { get; }

    public CameraViewModel(ICameraService cameraService, CameraFiltersViewModel? detectionScreen = null)
    {
        _cameraService = cameraService;
        
        // Configurar comando de salvar
        SaveSettingsCommand = ReactiveCommand.CreateFromTask(
            SaveSettingsAsync,
            this.WhenAnyValue(x => x.IsSaving, saving => !saving));

        // Leaving the detection screen starts an automatic save of changed settings, and any
        // exception it throws is reported as the warning toast.
        if (detectionScreen != null)
        {
            detectionScreen.DetectionScreenLeft += () => SaveChangedSettingsAsync();
        }
    }

    /// <summary>
    /// Salva automaticamente as configurações alteradas da câmera
    /// </summary>
    public async Task SaveChangedSettingsAsync()
    {
        // Returns at once if a save is already in progress, rather than starting a second one.
        if (IsSaving) return;

        IsSaving = true;

        try
        {
            bool success = await _cameraService.SaveChangedSettingsToAppDataAsync();

            // A false result shows neither toast.
            if (success) ToastRequested?.Invoke("Configurações da câmera salvas automaticamente.");
        }
        catch (Exception)
        {
            WarningToastRequested?.Invoke("Não foi possível salvar as configurações da câmera.");
        }
        finally
        {
            IsSaving = false;
        }
    }

    private async Task SaveSettingsAsync()
    {
        // There is no early return here, because the command's can-execute condition already keeps
        // this from starting while IsSaving is true.
        IsSaving = true;
        
        try
        {
            await _cameraService.SaveAllSettingsToAppDataAsync();
            
            // Mostrar notificação de sucesso
            ToastRequested?.Invoke("Configurações da câmera salvas com sucesso.");
        }
        catch (Exception)
        {
            // Mostrar notificação de erro
            WarningToastRequested?.Invoke("Erro ao salvar configurações da câmera.");
        }
        finally
        {
            IsSaving = false;
        }
    }
}
