using Avalonia.Controls;

namespace DorleLix.Modules.Shared.Pages.Projects;

/// <summary>
/// The projects portal page. No embedded browser is available to this build, so the page tells
/// the view model so (which keeps the browser hidden) and offers the system browser instead.
/// </summary>
public partial class ProjectsView : UserControl
{
    public ProjectsView()
    {
        InitializeComponent();
        DataContextChanged += (_, _) =>
            (DataContext as ProjectsViewModel)?.ReportBrowserFailure(
                "O portal de projetos abre no navegador do sistema.");
    }
}
