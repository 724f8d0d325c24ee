/*
 * Fills two bindable strings from InkscapeHandler.Singleton. The path is read synchronously in the
 * constructor, while the version is fetched on a thread-pool task that is not awaited, so
 * InkscapeVersion stays empty until that task completes.
 */
using DorleLix.Modules.Shared.ViewModels;
using DorleLix.Modules.Shared.Services;
using ReactiveUI;

namespace DorleLix.Modules.Galvo.Pages.Inkscape
{
    /// <summary>
    /// ViewModel for the Inkscape page. Displays the detected Inkscape binary path and
    /// its version.
    /// </summary>
    public class InkscapeViewModel : ViewModelBase
    {
        private string _inkscapePath = string.Empty;
        public string InkscapePath
        {
            get => _inkscapePath;
            set => this.RaiseAndSetIfChanged(ref _inkscapePath, value);
        }

        private string _inkscapeVersion = string.Empty;
        public string InkscapeVersion
        {
            get => _inkscapeVersion;
            set => this.RaiseAndSetIfChanged(ref _inkscapeVersion, value);
        }

        public InkscapeViewModel()
        {
            GetInkscapePath();
            // Not awaited, so construction does not wait for the version query; the setter then
            // runs on whatever thread the query resumes on.
            _ = Task.Run(GetInkscapeVersionAsync);
        }

        private void GetInkscapePath()
        {
            InkscapePath = InkscapeHandler.Singleton.InkscapePath;
        }

        public async Task GetInkscapeVersionAsync()
        {
            InkscapeVersion = await InkscapeHandler.Singleton.GetVersionAsync();
        }
    }
}
