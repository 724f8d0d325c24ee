using System;
using System.Linq;
using Avalonia.Collections;
using DorleLix.Modules.Shared.Features.Svg;
using static DorleLix.Modules.Shared.Utils.SettingsManager;

namespace DorleLix.Modules.Shared.Components.LayerColorSettings
{
    /// <summary>
    /// ViewModel da seção "Cores das camadas" das Preferências — sempre
    /// exatamente <see cref="Features.Svg.SvgWorkspace.LayerColorPalette.PaletteSize"/>
    /// slots, um por posição de camada (1ª, 2ª, 3ª...), do mesmo jeito que a
    /// paleta em si usa essa ordem.
    /// </summary>
    public class LayerColorSettingsViewModel : ReactiveUI.ReactiveObject
    {
        private readonly Settings _settings;

        public LayerColorSettingsViewModel(Settings settings)
        {
            _settings = settings;
            // Orders run from 1 to PaletteSize. The lambda reads ColorsChanged when invoked, so
            // handlers added later still fire.
            Slots = new AvaloniaList<LayerColorSlotViewModel>(
                System.Linq.Enumerable.Range(1, Features.Svg.SvgWorkspace.LayerColorPalette.PaletteSize)
                    .Select(order => new LayerColorSlotViewModel(settings, order, () => ColorsChanged?.Invoke())));
        }

        /// <summary>Dispara quando qualquer cor muda, para reaplicar as camadas em aberto.</summary>
        public event Action? ColorsChanged;

        public AvaloniaList<LayerColorSlotViewModel> Slots { get; }

        public void ResetAll()
        {
            _settings.AppSettings.CoresCamadas.Clear();
            // Clear raises no property change on the slots, so each slot is told to re-read its
            // color.
            foreach (LayerColorSlotViewModel slot in Slots)
            {
                slot.NotifyColorChanged();
            }

            // This fires once, after all slots have refreshed, not once per slot.
            ColorsChanged?.Invoke();
        }
    }
}
