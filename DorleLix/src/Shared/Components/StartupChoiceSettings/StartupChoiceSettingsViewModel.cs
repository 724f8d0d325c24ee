/*
 * Presents a fixed set of startup choices (four machine lines plus an "Ask" screen), marking each
 * as available from the account's features and as selected from the saved app settings. Choosing
 * an option through SelectCommand skips unavailable ones, hands the option to the injected
 * callback, then re-reads the settings to update selection. Changes to the account's IsLoggedIn or
 * Features re-run the availability check on the main-thread scheduler. The constructor subscribes
 * to the account's PropertyChanged, and Dispose removes that handler.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reactive.Concurrency;
using DorleLix.Modules.Shared.Components.Account;
using DorleLix.Modules.Shared.Services.Account;
using DorleLix.Modules.Shared.Services.Machine.Utils;
using DorleLix.Modules.Shared.Utils;
using IconPacks.Avalonia.Lucide;
using ReactiveUI;

namespace DorleLix.Modules.Shared.Components.StartupChoiceSettings;

public sealed class StartupChoiceSettingsViewModel : ReactiveObject, IDisposable
{
    /// <summary>
    /// When null, availability is checked against FeatureSet.Empty.
    /// </summary>
    private readonly AccountViewModel? _account;
    /// <summary>
    /// RefreshSelection reads Globals.UserSettings right after this runs, so selection only moves
    /// if the callback updates those settings.
    /// </summary>
    private readonly Action<StartupChoiceOption> _apply;

    public StartupChoiceSettingsViewModel(Action<StartupChoiceOption> apply, AccountViewModel? account)
    {
        _apply = apply;
        _account = account;

        // Two options share "Cartesiano" and two share "Galvo", so the StartupLine setting is what
        // tells them apart; the "Ask" option has Line None, so only its StartupChoice matters.
        Options = new[]
        {
            new StartupChoiceOption
            {
                Line = MachineLine.Start,
                StartupChoice = "Cartesiano",
                Title = "LINHA START",
                Subtitle = "START · START PRO · START MINI",
                Badge = "DIODO",
                Icon = (PackIconLucideKind)1637,
                Photo = Services.Machine.Utils.Enums.MachineModel.RalneLin
            },
            new StartupChoiceOption
            {
                Line = MachineLine.Flow,
                StartupChoice = "Cartesiano",
                Title = "LINHA FLOW",
                Subtitle = "FLOW · FLOW 2 · FLOW 2 PRO",
                Badge = "CO2",
                Icon = (PackIconLucideKind)1628,
                Photo = Services.Machine.Utils.Enums.MachineModel.DueFlow
            },
            new StartupChoiceOption
            {
                Line = MachineLine.Pulsa,
                StartupChoice = "Galvo",
                Title = "LINHA PULSA",
                Subtitle = "PULSA · PULSA PRO",
                Badge = "FIBER",
                Icon = (PackIconLucideKind)1461,
                Photo = Services.Machine.Utils.Enums.MachineModel.DuePulsa
            },
            new StartupChoiceOption
            {
                Line = MachineLine.Ultra,
                StartupChoice = "Galvo",
                Title = "LINHA ULTRA",
                Subtitle = "ULTRA",
                Badge = "UV",
                Icon = (PackIconLucideKind)1330,
                Photo = Services.Machine.Utils.Enums.MachineModel.DueUltra
            },
            new StartupChoiceOption
            {
                Line = MachineLine.None,
                StartupChoice = "Ask",
                Title = "TELA DE ESCOLHA",
                Subtitle = "PERGUNTAR A CADA ABERTURA",
                Icon = (PackIconLucideKind)850
            }
        };

        SelectCommand = ReactiveCommand.Create<StartupChoiceOption>(Select);
        if (_account is not null)
            _account.PropertyChanged += OnAccountChanged;

        // Sets the initial state; later availability updates come from account changes and later
        // selection updates come from Select.
        RefreshAvailability();
        RefreshSelection();
    }

    public IReadOnlyList<StartupChoiceOption> Options { get; }
    public ReactiveCommand<StartupChoiceOption, System.Reactive.Unit> SelectCommand { get; }

    public void RefreshSelection()
    {
        var settings = Globals.UserSettings.AppSettings;
        var active = MachineLines.Parse(settings.StartupLine);
        // For example, with StartupChoice "Galvo" and StartupLine parsing to Ultra, only LINHA
        // ULTRA is selected; with "Ask", only the choice-screen option is selected, whatever the
        // line.
        foreach (var option in Options)
            option.IsSelected = option.StartupChoice == settings.StartupChoice && (option.Line == MachineLine.None || option.Line == active);
    }

    public void Dispose()
    {
        // Detaches the handler so the account no longer calls back into this instance.
        if (_account is not null)
            _account.PropertyChanged -= OnAccountChanged;
    }

    private void Select(StartupChoiceOption option)
    {
        // An unavailable option is ignored: no callback and no selection refresh.
        if (!option.IsAvailable)
            return;

        _apply(option);
        RefreshSelection();
    }

    private void OnAccountChanged(object? sender, PropertyChangedEventArgs e)
    {
        // All other property names are ignored.
        if (e.PropertyName is not (nameof(AccountViewModel.IsLoggedIn) or nameof(AccountViewModel.Features)))
            return;

        // Queues RefreshAvailability on ReactiveUI's main-thread scheduler instead of running it
        // inline on whichever thread raised the event.
        RxApp.MainThreadScheduler.Schedule(RefreshAvailability);
    }

    private void RefreshAvailability()
    {
        foreach (var option in Options)
            option.IsAvailable = MachineLines.IsAvailable(option.Line, _account?.Features ?? FeatureSet.Empty);
    }
}
