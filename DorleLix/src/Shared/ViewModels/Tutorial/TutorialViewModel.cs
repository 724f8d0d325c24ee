using System;
using System.Collections.Generic;
using System.Reactive;
using System.Threading.Tasks;

using DorleLix.Modules.Shared.Features.Tutorial;
using static DorleLix.Modules.Shared.Services.Machine.Utils.Enums;
using static DorleLix.Modules.Shared.Utils.SettingsManager;

using ReactiveUI;
using ReactiveUI.Fody.Helpers;

namespace DorleLix.Modules.Shared.ViewModels.Tutorial;

/// <summary>
/// Estado do tutorial guiado de um módulo: qual passo está aberto, como avançar/voltar/pular e
/// marcar como visto. O roteiro (texto) fica em <see cref="TutorialScripts"/> e o estado de cada
/// passo é lido em tempo real por <see cref="StatusProvider"/>.
/// </summary>
public sealed class TutorialViewModel : ViewModelBase
{
    private readonly Func<AppSettings> _settings;
    private readonly Action _save;

    private IReadOnlyList<TutorialStep> _steps = Array.Empty<TutorialStep>();

    public TutorialViewModel(
        Func<AppSettings> settings,
        Action save)
    {
        _settings = settings;
        _save = save;
        NextCommand = ReactiveCommand.Create(Next);
        BackCommand = ReactiveCommand.Create(Back);
        SkipCommand = ReactiveCommand.Create(Skip);
        StartCommand = ReactiveCommand.Create(Start);
        RunActionCommand = ReactiveCommand.CreateFromTask<string>(RunActionAsync);
    }

    /// <summary>Módulo cujo roteiro o tutorial usa; ajustado antes de <see cref="Start"/>.</summary>
    public MachineType Module { get; set; }

    /// <summary>Pede que a página indicada seja aberta ao mostrar um certo passo.</summary>
    public Action<string>? Navigate { get; set; }

    /// <summary>Estado de um certo passo no momento; null para o texto fixo.</summary>
    public Func<string, TutorialStatus?>? StatusProvider { get; set; }

    /// <summary>Executa a ação de um passo a partir da chave dada.</summary>
    public Func<string, Task>? ActionHandler { get; set; }

    [Reactive] public bool IsOpen { get; private set; }

    [Reactive] public TutorialStep? Current { get; private set; }

    [Reactive] public int StepIndex { get; private set; }

    [Reactive] public TutorialStatus? Status { get; private set; }

    public IReadOnlyList<TutorialStep> Steps => _steps;

    public int StepCount => _steps.Count;

    public bool IsFirst => StepIndex == 0;

    /// <summary>
    /// With no steps, Count - 1 is -1, so IsLast is true for any index.
    /// </summary>
    public bool IsLast => StepIndex >= _steps.Count - 1;

    public bool CanGoBack => IsOpen && StepIndex > 0;

    public string NextLabel => IsLast ? "Concluir" : "Próximo";

    /// <summary>
    /// StepIndex is zero-based: index 2 of 5 steps shows "Passo 3 de 5".
    /// </summary>
    public string StepCounterText => $"Passo {StepIndex + 1} de {_steps.Count}";

    public string PhaseText => Current?.Phase switch
    {
        TutorialPhase.ConnectMachine => "1 · CONECTAR A MÁQUINA",
        TutorialPhase.BasicCommands => "2 · COMANDOS BÁSICOS",
        _ => string.Empty,
    };

    public ReactiveCommand<Unit, Unit> NextCommand { get; }

    public ReactiveCommand<Unit, Unit> BackCommand { get; }

    public ReactiveCommand<Unit, Unit> SkipCommand { get; }

    public ReactiveCommand<Unit, Unit> StartCommand { get; }

    public ReactiveCommand<string, Unit> RunActionCommand { get; }

    /// <summary>Abre o tutorial automaticamente na primeira execução.</summary>
    public bool StartIfFirstRun()
    {
        // An open tutorial is never restarted from step 0 by this call.
        if (IsOpen || !TutorialFirstRun.ShouldAutoStart(_settings()))
        {
            return false;
        }

        Start();
        return true;
    }

    /// <summary>Abre o tutorial do <see cref="Module"/> atual, do passo 0.</summary>
    public void Start()
    {
        // The script is reloaded on every start, so a change of Module takes effect on the next
        // replay.
        _steps = TutorialScripts.For(Module);
        IsOpen = true;
        GoTo(0);
    }

    public void Next()
    {
        if (!IsOpen)
        {
            return;
        }
        // On the last step Next closes and marks the tutorial seen instead of advancing.
        if (IsLast)
        {
            Close();
        }
        else
        {
            GoTo(StepIndex + 1);
        }
    }

    public void Back()
    {
        if (CanGoBack)
        {
            GoTo(StepIndex - 1);
        }
    }

    public void Skip()
    {
        if (IsOpen)
        {
            Close();
        }
    }

    public void RefreshStatus()
    {
        var key = Current?.StatusKey;
        Status = key is null ? null : StatusProvider?.Invoke(key);
    }

    /// <summary>A página que deve estar aberta com o passo <paramref name="index"/> visível, herdada do último passo que pediu uma.</summary>
    public string? PageFor(int index)
    {
        // Walks back from index, clamped to the last step, to the nearest step that names a page.
        // With pages on steps 0 and 3, index 5 returns step 3's page.
        for (var i = Math.Min(index, _steps.Count - 1); i >= 0; i--)
        {
            var page = _steps[i].NavigateTo;
            if (page is not null)
            {
                return page;
            }
        }
        return null;
    }

    /// <summary>
    /// Callers keep index within _steps: Next stops at the last step and Back at 0.
    /// </summary>
    private void GoTo(int index)
    {
        StepIndex = index;
        Current = _steps[index];
        // A step without its own page still gets the inherited one, so jumping back or forward
        // restores the right page.
        var page = PageFor(index);
        if (page is not null)
        {
            Navigate?.Invoke(page);
        }
        RefreshStatus();
        // These derived properties have no change notification of their own, so they are raised
        // after every change of StepIndex, Current or IsOpen.
        RaiseDerived();
    }

    private void Close()
    {
        IsOpen = false;
        Status = null;

        var settings = _settings();
        // Skipping also counts as seen. Settings are saved only when the flag changes, so closing
        // a replay doesn't save again.
        if (settings.TutorialInicialVisto != true)
        {
            settings.TutorialInicialVisto = true;
            _save();
        }

        RaiseDerived();
    }

    private async Task RunActionAsync(string key)
    {
        if (ActionHandler is { } handler)
        {
            await handler(key);
        }
        // Status is re-read after the action so the step shows its effect, even when no handler is
        // set.
        RefreshStatus();
    }

    private void RaiseDerived()
    {
        this.RaisePropertyChanged(nameof(StepCount));
        this.RaisePropertyChanged(nameof(IsFirst));
        this.RaisePropertyChanged(nameof(IsLast));
        this.RaisePropertyChanged(nameof(CanGoBack));
        this.RaisePropertyChanged(nameof(NextLabel));
        this.RaisePropertyChanged(nameof(StepCounterText));
        this.RaisePropertyChanged(nameof(PhaseText));
        this.RaisePropertyChanged(nameof(Steps));
    }
}
