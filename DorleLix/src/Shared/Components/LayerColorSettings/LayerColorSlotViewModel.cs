using System;
using System.Collections.Generic;
using Avalonia.Media;
using DorleLix.Modules.Shared.Features.Svg;
using static DorleLix.Modules.Shared.Utils.SettingsManager;
using ReactiveUI;

namespace DorleLix.Modules.Shared.Components.LayerColorSettings
{
    /// <summary>
    /// Cor de UMA camada, pela posição dela. Exibe sempre a cor atual dessa
    /// posição (ver <see cref="Features.Svg.SvgWorkspace.LayerColorPalette.GetColor"/> para
    /// o que vale quando não há personalização) e, ao receber uma cor nova,
    /// grava na posição em <c>AppSettings.CoresCamadas</c> (string ARGB).
    /// </summary>
    public class LayerColorSlotViewModel : ReactiveUI.ReactiveObject
    {
        private readonly Settings _settings;
        private readonly Action _onChanged;

        public LayerColorSlotViewModel(Settings settings, int order, Action onChanged)
        {
            _settings = settings;
            _onChanged = onChanged;
            Order = order;
        }

        public int Order { get; }

        public string Label => $"CAMADA {Order}";

        public Color Color
        {
            get => Features.Svg.SvgWorkspace.LayerColorPalette.GetColor(Order);
            set
            {
                List<string> coresCamadas = _settings.AppSettings.CoresCamadas;
                // Order is 1-based, so the list is padded until index Order - 1 exists. For
                // example, Count 1 and Order 3 adds two empty entries.
                while (coresCamadas.Count < Order)
                {
                    coresCamadas.Add(string.Empty);
                }

                // The getter does not return this value directly. It asks the palette for position
                // Order.
                coresCamadas[Order - 1] = value.ToString();
                this.RaisePropertyChanged(nameof(Color));
                // This runs after the write, so listeners reapplying layers see the stored color.
                _onChanged();
            }
        }

        /// <summary>
        /// Força a recarregar a cor atual (ex.: depois do "Redefinir padrão" da tela).
        /// </summary>
        public void NotifyColorChanged()
        {
            this.RaisePropertyChanged(nameof(Color));
        }
    }
}
