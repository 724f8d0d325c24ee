/*
 * Empty reactive view for ProjectsViewModel; its constructor does nothing.
 */
using Avalonia.ReactiveUI;

namespace DorleLix.Modules.Shared.Pages.Projects;

public class ProjectsPlaceholderView : ReactiveUserControl<ProjectsViewModel>
{
    public ProjectsPlaceholderView()
    {
    }
}
