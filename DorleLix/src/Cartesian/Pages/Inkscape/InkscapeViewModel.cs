/*
 * Shows the Inkscape path and version for binding, both read from the shared InkscapeHandler.
 * Setting either property raises a change notification only when the value differs. The path is
 * read at construction and the version is fetched in the background.
 */
using DorleLix.Modules.Shared.Services;
using DorleLix.Modules.Shared.ViewModels;
using ReactiveUI;
using System.Threading.Tasks;

namespace DorleLix.Modules.Cartesian.Pages.Inkscape;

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

        // Not awaited, so the constructor returns at once and InkscapeVersion stays empty until
        // the lookup finishes.
        Task.Run(GetInkscapeVersionAsync);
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
