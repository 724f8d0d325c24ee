/*
 * Declares the navigation host, a ReactiveUI screen with a command that takes an SVG module facade
 * and yields a routable view model for the G-code view. It also declares the shell contract:
 * header, account, feedback and updates view models, plus progress and import status.
 */
using DorleLix.Modules.Shared.Components.Account;
using DorleLix.Modules.Shared.Components.Feedback;
using DorleLix.Modules.Shared.Components.NavigationHeader;
using DorleLix.Modules.Shared.Components.Updates;
using DorleLix.Modules.Shared.Features.Svg;
using DorleLix.Modules.Shared.Features.Tutorial;
using DorleLix.Modules.Shared.Utils;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using System;
using System.Reactive;

namespace DorleLix.Modules.Shared.ViewModels
{
    public interface INavigationHost : IScreen
    {
        ReactiveCommand<SvgModuleFacade, IRoutableViewModel> GoToGCodeView { get; }
    }

    public interface IShellViewModel
    {
        NavigationHeaderViewModel NavigationHeader { get; }
        AccountViewModel Account { get; }
        FeedbackViewModel Feedback { get; }
        UpdatesViewModel Updates { get; }
        int Progress { get; }
        bool ProgressBarVisible { get; }
        string? ProgressMessage { get; }
        /// <summary>
        /// Progress message and import status are nullable, so either can be absent.
        /// </summary>
        string? ImportStatus { get; }
    }
}
