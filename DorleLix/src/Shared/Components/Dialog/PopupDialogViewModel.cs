/*
 * Reactive view model for a popup dialog: a view binds to the open flag, the texts, an optional
 * image or icon, the button set and an optional list of options. Each button command funnels into
 * Close, which hides the dialog and raises ResultRequested with that button's result. OpenAsync
 * turns that event into a task that completes with the first result after opening. Computed
 * visibility properties are not reactive themselves, so the constructor re-announces them whenever
 * their source properties change.
 */
using System;
using System.Reactive;
using System.Threading.Tasks;
using Avalonia.Media;
using DorleLix.Modules.Shared.ViewModels;
using IconPacks.Avalonia.Lucide;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;

namespace DorleLix.Modules.Shared.Components.Dialog;

public class PopupDialogViewModel : ViewModelBase
{
    [Reactive] public bool IsOpen { get; set; }
    [Reactive] public string Title { get; set; }
    [Reactive] public string Message { get; set; }
    [Reactive] public IImage? Image { get; set; }
    [Reactive] public PackIconLucideKind? Icon { get; set; }
    [Reactive] public PopupDialogButtons Buttons { get; set; }
    [Reactive] public string? YesLabel { get; set; }
    [Reactive] public string? NoLabel { get; set; }
    [Reactive] public System.Collections.IEnumerable? Options { get; set; }
    [Reactive] public object? SelectedOption { get; set; }

    /// <summary>
    /// Each flag is true when every bit of its member is set in Buttons, so one dialog can show
    /// several buttons at once.
    /// </summary>
    public bool ShowOkButton => Buttons.HasFlag(PopupDialogButtons.Ok);
    public bool ShowCancelButton => Buttons.HasFlag(PopupDialogButtons.Cancelar);
    public bool ShowYesButton => Buttons.HasFlag(PopupDialogButtons.Sim);
    public bool ShowNoButton => Buttons.HasFlag(PopupDialogButtons.Nao);
    public bool ShowSalvarButton => Buttons.HasFlag(PopupDialogButtons.Salvar);
    public bool ShowFecharSemSalvarButton => Buttons.HasFlag(PopupDialogButtons.FecharSemSalvar);
    /// <summary>
    /// An image takes priority over an icon: with both set, the slot shows and the icon placeholder
    /// stays hidden.
    /// </summary>
    public bool HasImageSlot => Image is not null || Icon.HasValue;
    public bool ShowIconPlaceholder => Image is null && Icon.HasValue;

    public ReactiveCommand<Unit, Unit> OkCommand { get; }
    public ReactiveCommand<Unit, Unit> CancelCommand { get; }
    public ReactiveCommand<Unit, Unit> YesCommand { get; }
    public ReactiveCommand<Unit, Unit> NoCommand { get; }
    public ReactiveCommand<Unit, Unit> SalvarCommand { get; }
    public ReactiveCommand<Unit, Unit> FecharSemSalvarCommand { get; }
    public ReactiveCommand<Unit, Unit> CloseCommand { get; }

    /// <summary>
    /// Raised only from Close, after IsOpen is cleared; OpenAsync listens here for its result.
    /// </summary>
    public event Action<PopupDialogResult>? ResultRequested;

    public PopupDialogViewModel()
    {
        Title = string.Empty;
        Message = string.Empty;
        Buttons = PopupDialogButtons.Ok;
        YesLabel = "Sim";
        NoLabel = "Não";

        OkCommand = ReactiveCommand.Create(() => Close(PopupDialogResult.Ok));
        CancelCommand = ReactiveCommand.Create(() => Close(PopupDialogResult.Cancelar));
        YesCommand = ReactiveCommand.Create(() => Close(PopupDialogResult.Sim));
        NoCommand = ReactiveCommand.Create(() => Close(PopupDialogResult.Nao));
        SalvarCommand = ReactiveCommand.Create(() => Close(PopupDialogResult.Salvar));
        FecharSemSalvarCommand = ReactiveCommand.Create(() => Close(PopupDialogResult.FecharSemSalvar));
        // CloseCommand reports None, so a dismissal can be told apart from any button choice.
        CloseCommand = ReactiveCommand.Create(() => Close(PopupDialogResult.None));

        // WhenAnyValue also fires once on subscription, so the initial Ok default is announced as
        // well.
        this.WhenAnyValue(x => x.Buttons)
            .Subscribe(_ =>
            {
                this.RaisePropertyChanged(nameof(ShowOkButton));
                this.RaisePropertyChanged(nameof(ShowCancelButton));
                this.RaisePropertyChanged(nameof(ShowYesButton));
                this.RaisePropertyChanged(nameof(ShowNoButton));
                this.RaisePropertyChanged(nameof(ShowSalvarButton));
                this.RaisePropertyChanged(nameof(ShowFecharSemSalvarButton));
            });

        this.WhenAnyValue(x => x.Image, x => x.Icon)
            .Subscribe(_ =>
            {
                this.RaisePropertyChanged(nameof(HasImageSlot));
                this.RaisePropertyChanged(nameof(ShowIconPlaceholder));
            });
    }

    public void Open()
        => IsOpen = true;

    public Task<PopupDialogResult> OpenAsync()
    {
        var tcs = new TaskCompletionSource<PopupDialogResult>();
        PopupDialogResult result = default;

        // The handler is attached before Open, so no result raised during opening can be missed.
        ResultRequested += Handler;
        Open();

        return tcs.Task;

        void Handler(PopupDialogResult r)
        {
            // Detaching first makes each call complete its task only once; a second SetResult
            // would throw. Concurrent calls each get their own handler and all receive the same
            // result.
            ResultRequested -= Handler;
            result = r;
            tcs.SetResult(result);
        }
    }

    private void Close(PopupDialogResult result)
    {
        // IsOpen is cleared before the event, so continuations that SetResult runs see the dialog
        // closed.
        IsOpen = false;
        ResultRequested?.Invoke(result);
    }
}
