using DorleLix.Modules.Shared.Utils;
using System;

namespace DorleLix.Modules.Cartesian.Pages.Svg
{
    /// <summary>
    /// Controla a preferência persistente "Iniciar Na Origem do Objeto" (<c>CartesianSettings.IniciarNaOrigemDoObjeto</c>).
    /// Lê ou escreve a preferência nas configurações atuais e solicita o autosave quando ela muda.
    /// </summary>
    public sealed class StartAtObjectOriginPreference
    {
        private readonly Func<SettingsManager.CartesianSettings> _settings;
        private readonly Action _requestSave;

        /// <summary>
        /// The delegate is read on every access, so the property follows whichever
        /// CartesianSettings object is current.
        /// </summary>
        public StartAtObjectOriginPreference()
            : this(() => Globals.UserSettings.CartesianSettings, SettingsAutoSave.Request) { }

        internal StartAtObjectOriginPreference(Func<SettingsManager.CartesianSettings> settings, Action requestSave)
        {
            _settings = settings;
            _requestSave = requestSave;
        }

        /// <summary>Valor atual da preferência; a gravação só é solicitada quando o valor muda.</summary>
        public bool Value
        {
            get => _settings().IniciarNaOrigemDoObjeto;
            set
            {
                var settings = _settings();
                // Repeated writes of the same value, for example from bindings, do not trigger an
                // autosave.
                if (settings.IniciarNaOrigemDoObjeto == value)
                    return;

                settings.IniciarNaOrigemDoObjeto = value;
                _requestSave();
            }
        }
    }
}
