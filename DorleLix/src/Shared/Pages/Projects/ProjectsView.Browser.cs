using Avalonia.Controls;

namespace DorleLix.Modules.Shared.Pages.Projects;

/// <summary>
/// The projects portal page: the embedded browser shows the portal, and what the portal posts
/// (open a project) goes to the view model. This build's browser control draws no page, so the
/// system browser is offered as well.
/// </summary>
public partial class ProjectsView : UserControl
{
    public ProjectsView()
    {
        InitializeComponent();
        Navegador.InitializationFailed += message => (DataContext as ProjectsViewModel)?.ReportBrowserFailure(message);
        Navegador.WebMessageReceived += json => (DataContext as ProjectsViewModel)?.HandleWebMessage(json);
    }
}
