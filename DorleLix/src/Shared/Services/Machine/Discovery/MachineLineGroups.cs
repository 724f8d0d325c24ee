using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using ReactiveUI;
using DorleLix.Modules.Shared.Services.Machine.Utils;

namespace DorleLix.Modules.Shared.Services.Machine.Discovery;

/// <summary>
/// Visão da página de descoberta filtrada por linha (linha ativa no chip
/// superior). Duas coleções observáveis alimentam os grupos separados do
/// XAML; a fonte continua sendo a coleção de máquinas descobertas, e os
/// grupos são refeitos a cada alteração dela.
/// </summary>
public sealed class MachineLineGroups : ReactiveObject
{
    private readonly ObservableCollection<DiscoveredMachine> _source;

    public ObservableCollection<DiscoveredMachine> LineMachines { get; } = new();
    public ObservableCollection<DiscoveredMachine> OtherMachines { get; } = new();

    public MachineLineGroups(ObservableCollection<DiscoveredMachine> source, MachineLine line)
    {
        _source = source;
        Line = line;
        // The handler keeps this instance reachable for as long as the source collection is.
        _source.CollectionChanged += OnSourceChanged;
        Rebuild();
    }

    public MachineLine Line { get; }
    public bool HasLine => Line != MachineLine.None;
    public string LineTitle => MachineLines.Title(Line);
    public string LineBrushKey => MachineLines.BrushKey(Line);
    /// <summary>Cabeçalho do grupo de fora da linha ativa.</summary>
    public string OtherTitle => "MÁQUINAS ENCONTRADAS";
    public bool HasLineMachines => LineMachines.Count > 0;
    public bool HasOtherMachines => OtherMachines.Count > 0;

    private void OnSourceChanged(object? sender, NotifyCollectionChangedEventArgs e) => Rebuild();

    private void Rebuild()
    {
        // The two filters are complements, so each machine lands in exactly one group; with
        // MachineLine.None, everything goes to OtherMachines.
        Sync(LineMachines, _source.Where(m => HasLine && MachineLines.Of(m.Model) == Line));
        Sync(OtherMachines, _source.Where(m => !HasLine || MachineLines.Of(m.Model) != Line));
        // The Has* flags derive from Count and are raised only after both groups are synced.
        this.RaisePropertyChanged(nameof(HasLineMachines));
        this.RaisePropertyChanged(nameof(HasOtherMachines));
    }

    /// <summary>
    /// Reflete `wanted` em `target` apenas quando a sequência mudou: se o
    /// evento da fonte não altera o grupo, a coleção fica intacta e os
    /// cards não são recriados.
    /// </summary>
    private static void Sync(ObservableCollection<DiscoveredMachine> target,
        IEnumerable<DiscoveredMachine> wanted)
    {
        var list = wanted.ToList();
        // The comparison uses record equality, so a reordered source or a changed connection flag
        // rebuilds the whole group.
        if (target.SequenceEqual(list)) return;
        target.Clear();
        foreach (var m in list) target.Add(m);
    }
}
