using System;
using System.Threading.Tasks;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;

namespace DorleLix.Modules.Shared.Components.MachineTests;

/// <summary>
/// Resultado devolvido por um teste plugado na suíte. É o
/// contrato entre o teste em si e o runner genérico da suíte.
/// </summary>
public class MachineTestOutcome
{
    /// <param name="confirmedPassDetail">
    /// Só usado em <see cref="MachineTestResultKind.PrecisaConfirmacaoUsuario"/>:
    /// o "Detalhe" exibido se o usuário confirmar que viu/ouviu o esperado.
    /// </param>
    /// <param name="confirmedFailDetail">
    /// Só usado em PrecisaConfirmacaoUsuario: o "Detalhe" se o usuário negar.
    /// </param>
    /// <param name="onConfirmed">
    /// Só usado em PrecisaConfirmacaoUsuario: executado depois da resposta do usuário
    /// (independente de passar ou falhar) — serve para finalizar o que o teste abriu.
    /// </param>
    public MachineTestOutcome(
        MachineTestResultKind kind,
        string detail,
        string? confirmedPassDetail = null,
        string? confirmedFailDetail = null,
        Func<Task>? onConfirmed = null)
    {
        Kind = kind;
        Detail = detail;
        ConfirmedPassDetail = confirmedPassDetail;
        ConfirmedFailDetail = confirmedFailDetail;
        OnConfirmed = onConfirmed;
    }

    public MachineTestResultKind Kind { get; }

    /// <summary>
    /// For PrecisaConfirmacaoUsuario this holds the question shown to the operator. It is also the
    /// row's Detail while waiting, and the fallback Detail when the matching confirmed detail is
    /// null.
    /// </summary>
    public string Detail { get; }

    public string? ConfirmedPassDetail { get; }

    public string? ConfirmedFailDetail { get; }

    public Func<Task>? OnConfirmed { get; }

    /// <summary>
    /// Pass, Fail and Warn carry no confirmation details, so the runner maps them straight to a
    /// final status.
    /// </summary>
    public static MachineTestOutcome Pass(string detail) =>
        new(MachineTestResultKind.Passou, detail);

    public static MachineTestOutcome Fail(string detail) =>
        new(MachineTestResultKind.Falhou, detail);

    public static MachineTestOutcome Warn(string detail) =>
        new(MachineTestResultKind.Aviso, detail);

    /// <summary>
    /// Pergunta um "sim/não" ao operador depois que o teste já rodou o que deveria
    /// (ex.: "o som foi emitido só uma vez?"). O runner mostra a pergunta num
    /// diálogo de confirmação.
    /// </summary>
    public static MachineTestOutcome NeedsConfirmation(
        string question,
        string passedDetail,
        string failedDetail,
        Func<Task>? onConfirmed = null) =>
        new(
            MachineTestResultKind.PrecisaConfirmacaoUsuario,
            question,
            passedDetail,
            failedDetail,
            onConfirmed);
}

/// <summary>
/// One row of the suite. Id, category, flags and Execute are fixed at construction. Only Status and
/// Detail change, and only the runner writes them.
/// </summary>
public class MachineTestItem : ReactiveUI.ReactiveObject
{
    /// <summary>
    /// By default a test takes part in batch runs, needs no safety confirmation and does not fire
    /// the laser.
    /// </summary>
    public MachineTestItem(
        string id,
        MachineTestCategory category,
        string name,
        string description,
        Func<Task<MachineTestOutcome>> execute,
        bool requiresPhysicalMotion = false,
        bool firesLaser = false,
        bool runsInSequence = true)
    {
        Id = id;
        Category = category;
        Name = name;
        Description = description;
        Execute = execute;
        RequiresPhysicalMotion = requiresPhysicalMotion;
        FiresLaser = firesLaser;
        RunsInSequence = runsInSequence;

        // Qualquer mudança de Status notifica as propriedades derivadas
        // que a tabela da aba lê (badges de cor e rótulo por linha).
        this.WhenAnyValue(x => x.Status).Subscribe(_ => NotifyStatusDerivedProperties());
    }

    public string Id { get; }

    public MachineTestCategory Category { get; }

    public string Name { get; }

    public string Description { get; }

    /// <summary>
    /// Indica que o teste executa um movimento físico na máquina — exige
    /// confirmação de segurança do operador antes de rodar.
    /// </summary>
    public bool RequiresPhysicalMotion { get; }

    /// <summary>
    /// Indica que o teste dispara o laser de fato — sujeito à mesma confirmação
    /// de segurança que <see cref="RequiresPhysicalMotion"/>.
    /// </summary>
    public bool FiresLaser { get; }

    /// <summary>
    /// Indica se o teste entra na execução em lote ("Testar") ou se só roda por
    /// linha.
    /// </summary>
    public bool RunsInSequence { get; }

    /// <summary>
    /// The runner catches any exception thrown here and records it as Falhou with the exception
    /// message. A throwing test therefore never stops a batch.
    /// </summary>
    public Func<Task<MachineTestOutcome>> Execute { get; }

    [Reactive]
    public MachineTestStatus Status { get; set; } = MachineTestStatus.NaoExecutado;

    /// <summary>
    /// Mensagem que o teste devolveu (Passou/Falhou) ou o motivo de não ter
    /// executado (Pulado).
    /// </summary>
    [Reactive]
    public string Detail { get; set; } = string.Empty;

    /// <summary>
    /// True quando o teste exige confirmação de segurança antes de rodar — seja
    /// porque faz um movimento físico na máquina
    /// (<see cref="RequiresPhysicalMotion"/>), seja porque dispara o laser de
    /// fato (<see cref="FiresLaser"/>).
    /// </summary>
    public bool RequiresSafetyConfirmation => RequiresPhysicalMotion || FiresLaser;

    // Propriedades derivadas de Status (badge de cor e rótulo por linha); são
    // notificadas a cada mudança de Status.

    public bool IsPassed => Status == MachineTestStatus.Passou;

    public bool IsFailed => Status == MachineTestStatus.Falhou;

    public bool IsWarning => Status == MachineTestStatus.Aviso;

    public bool IsSkipped => Status == MachineTestStatus.Pulado;

    /// <summary>
    /// Both in-flight states count as busy, including the wait for the operator's yes/no after
    /// Execute has returned.
    /// </summary>
    public bool IsBusy => Status is MachineTestStatus.Executando or MachineTestStatus.AguardandoConfirmacao;

    /// <summary>
    /// The default arm covers NaoExecutado and any status added later without a label.
    /// </summary>
    public string StatusLabel => Status switch
    {
        MachineTestStatus.Executando => "Executando...",
        MachineTestStatus.AguardandoConfirmacao => "Aguardando confirmação",
        MachineTestStatus.Passou => "Passou",
        MachineTestStatus.Falhou => "Falhou",
        MachineTestStatus.Aviso => "Aviso",
        MachineTestStatus.Pulado => "Pulado",
        _ => "Não executado"
    };

    /// <summary>
    /// Every property computed from Status must be raised here. One missing from this list will not
    /// refresh in the table when Status changes.
    /// </summary>
    private void NotifyStatusDerivedProperties()
    {
        this.RaisePropertyChanged(nameof(IsPassed));
        this.RaisePropertyChanged(nameof(IsFailed));
        this.RaisePropertyChanged(nameof(IsWarning));
        this.RaisePropertyChanged(nameof(IsSkipped));
        this.RaisePropertyChanged(nameof(IsBusy));
        this.RaisePropertyChanged(nameof(StatusLabel));
    }
}
