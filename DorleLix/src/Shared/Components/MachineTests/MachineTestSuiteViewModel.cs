/*
 * Keeps a catalog of machine tests and runs them, either one per row or as a batch, recording each
 * test's status and detail on the items themselves. Every run goes through RunSingleTestAsync,
 * which checks the blocking reason, asks for a safety confirmation once per catalog, runs the test
 * and, if asked, opens a yes/no dialog for the operator. The batch loop shares one
 * CancellationTokenSource with StopTests, and IsRunningTests switches which commands are enabled.
 * After a run, a summary line is rebuilt from the current statuses, and it heads the text report.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DorleLix.Modules.Shared.Components.Dialog;
using IconPacks.Avalonia.Lucide;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;

namespace DorleLix.Modules.Shared.Components.MachineTests;

/// <summary>
/// Estado e comandos de uma aba de "Testes da máquina". Cada aba instancia sua
/// própria <see cref="MachineTestSuiteViewModel"/> com o catálogo de testes
/// específico do equipamento, reusando o mesmo runner genérico — só os testes
/// mudam de uma aba para outra; status por teste e confirmações são iguais.
/// </summary>
public class MachineTestSuiteViewModel : ReactiveObject
{
    private readonly MachineTestSuiteOptions _options;

    /// <summary>
    /// Set after the first "Sim" in the safety dialog and reset only by SetCatalog, so the dialog
    /// appears at most once per loaded catalog.
    /// </summary>
    private bool _physicalTestsConfirmedThisSession;
    /// <summary>
    /// Non-null only while RunTestsSequenceAsync is active, so StopTests and Clear cancel only a
    /// batch run.
    /// </summary>
    private CancellationTokenSource? _testsCancellation;

    public MachineTestSuiteViewModel(MachineTestSuiteOptions options)
    {
        _options = options;

        PhysicalTestsSafetyDialog = new PopupDialogViewModel
        {
            Title = "Confirmação de segurança",
            Icon = PackIconLucideKind.ShieldAlert,
            Buttons = PopupDialogButtons.Sim | PopupDialogButtons.Nao
        };

        TestConfirmationDialog = new PopupDialogViewModel
        {
            Title = "Confirme o resultado",
            Icon = PackIconLucideKind.ClipboardCheck,
            Buttons = PopupDialogButtons.Sim | PopupDialogButtons.Nao,
            YesLabel = "Passou",
            NoLabel = "Falhou"
        };

        // The run commands are enabled only while nothing is running, and StopTestsCommand uses
        // the opposite condition, so a run can't start while another is in progress.
        IObservable<bool> notRunning =
            this.WhenAnyValue(vm => vm.IsRunningTests).Select(running => !running);

        RunAllTestsCommand = ReactiveCommand.CreateFromTask(RunAllTestsAsync, notRunning);
        RunFailedOrPendingTestsCommand = ReactiveCommand.CreateFromTask(RunFailedOrPendingTestsAsync, notRunning);
        RunSingleTestCommand = ReactiveCommand.CreateFromTask<MachineTestItem>(RunSingleTestFromButtonAsync, notRunning);
        StopTestsCommand = ReactiveCommand.Create(StopTests, this.WhenAnyValue(vm => vm.IsRunningTests));
        // Has no canExecute, so a report can be saved even during a run; it reflects whatever
        // statuses exist at that moment.
        DownloadTestReportCommand = ReactiveCommand.CreateFromTask(DownloadTestReportAsync);
    }

    public ObservableCollection<MachineTestItem> Tests { get; } = new();

    [Reactive]
    public IEnumerable<MachineTestItem> TestsComunicacao { get; private set; } = Array.Empty<MachineTestItem>();

    [Reactive]
    public IEnumerable<MachineTestItem> TestsSensores { get; private set; } = Array.Empty<MachineTestItem>();

    [Reactive]
    public IEnumerable<MachineTestItem> TestsAtuadores { get; private set; } = Array.Empty<MachineTestItem>();

    [Reactive]
    public IEnumerable<MachineTestItem> TestsMovimentacao { get; private set; } = Array.Empty<MachineTestItem>();

    [Reactive]
    public bool HasTestsComunicacao { get; private set; }

    [Reactive]
    public bool HasTestsSensores { get; private set; }

    [Reactive]
    public bool HasTestsAtuadores { get; private set; }

    [Reactive]
    public bool HasTestsMovimentacao { get; private set; }

    [Reactive]
    public bool IsRunningTests { get; private set; }

    [Reactive]
    public string TestsSummary { get; private set; } = string.Empty;

    public string MovementSectionNote => _options.MovementSectionNote;

    /// <summary>
    /// Computed on each read and not raised as a property change, so bindings see a new value only
    /// when re-read.
    /// </summary>
    public bool HasProgress => Tests.Any(t => t.Status != MachineTestStatus.NaoExecutado);

    public PopupDialogViewModel PhysicalTestsSafetyDialog { get; }

    public PopupDialogViewModel TestConfirmationDialog { get; }

    public ReactiveCommand<Unit, Unit> RunAllTestsCommand { get; }

    public ReactiveCommand<Unit, Unit> RunFailedOrPendingTestsCommand { get; }

    public ReactiveCommand<MachineTestItem, Unit> RunSingleTestCommand { get; }

    public ReactiveCommand<Unit, Unit> StopTestsCommand { get; }

    public ReactiveCommand<Unit, Unit> DownloadTestReportCommand { get; }

    /// <summary>
    /// Troca o catálogo de testes exibido pelo de <paramref name="items"/> e zera a
    /// confirmação de segurança da sessão.
    /// </summary>
    public void SetCatalog(IEnumerable<MachineTestItem> items)
    {
        // Items are added one by one into the same collection instance, so bindings to Tests keep
        // working.
        Tests.Clear();
        foreach (MachineTestItem item in items)
            Tests.Add(item);

        // Resetting here makes a new catalog ask for safety confirmation again before its first
        // motion or laser test.
        _physicalTestsConfirmedThisSession = false;
        // Each category list is a snapshot built with ToList; it is rebuilt only by the next
        // SetCatalog, not when Tests changes.
        TestsComunicacao = Tests.Where(t => t.Category == MachineTestCategory.Comunicacao).ToList();
        TestsSensores = Tests.Where(t => t.Category == MachineTestCategory.Sensores).ToList();
        TestsAtuadores = Tests.Where(t => t.Category == MachineTestCategory.Atuadores).ToList();
        TestsMovimentacao = Tests.Where(t => t.Category == MachineTestCategory.Movimentacao).ToList();
        HasTestsComunicacao = TestsComunicacao.Any();
        HasTestsSensores = TestsSensores.Any();
        HasTestsAtuadores = TestsAtuadores.Any();
        HasTestsMovimentacao = TestsMovimentacao.Any();
        UpdateTestsSummary();
    }

    /// <summary>
    /// Cancela qualquer execução em andamento e esvazia o catálogo (sem testes,
    /// sem resumo).
    /// </summary>
    public void Clear()
    {
        // Cancel comes before Dispose so a running batch sees the cancelled token; the batch's own
        // finally block disposes and nulls the field again.
        _testsCancellation?.Cancel();
        _testsCancellation?.Dispose();
        _testsCancellation = null;
        SetCatalog([]);
        IsRunningTests = false;
    }

    private async Task RunSingleTestFromButtonAsync(MachineTestItem item)
    {
        // Sets the same flag as a batch so every run command is disabled, and the finally block
        // clears it even if a dialog or OnConfirmed throws.
        IsRunningTests = true;

        try
        {
            await RunSingleTestAsync(item);
        }
        finally
        {
            IsRunningTests = false;
        }
    }

    private Task RunAllTestsAsync() => RunTestsSequenceAsync(Tests.Where(t => t.RunsInSequence).ToList());

    /// <summary>
    /// Selects everything not yet passed, so Falhou, Aviso, Pulado and NaoExecutado rows are
    /// retried, still limited to tests that take part in batch runs.
    /// </summary>
    private Task RunFailedOrPendingTestsAsync() =>
        RunTestsSequenceAsync(Tests.Where(t => t.Status != MachineTestStatus.Passou && t.RunsInSequence).ToList());

    private async Task RunTestsSequenceAsync(IReadOnlyList<MachineTestItem> items)
    {
        IsRunningTests = true;
        // Any earlier source is disposed before a fresh one is created, so each batch starts with
        // an uncancelled token.
        _testsCancellation?.Dispose();
        _testsCancellation = new CancellationTokenSource();
        CancellationToken ct = _testsCancellation.Token;

        try
        {
            bool securityDeclined = false;

            foreach (MachineTestItem item in items)
            {
                // After Stop, the loop still visits every remaining item and marks it Pulado
                // instead of breaking, so no row is left NaoExecutado.
                if (ct.IsCancellationRequested)
                {
                    item.Status = MachineTestStatus.Pulado;
                    item.Detail = "Pulado: execução interrompida pelo usuário.";
                    continue;
                }

                // Once the operator declines safety, later motion or laser tests are skipped
                // without reopening the dialog, while tests that need no confirmation still run.
                if (securityDeclined && item.RequiresSafetyConfirmation)
                {
                    item.Status = MachineTestStatus.Pulado;
                    item.Detail = "Pulado: confirmação de segurança recusada.";
                    continue;
                }

                MachineTestStatus result = await RunSingleTestAsync(item, ct);

                // Any Pulado result counts as declined; if it came from cancellation instead, the
                // token check above skips the remaining items anyway.
                if (result == MachineTestStatus.Pulado)
                    securityDeclined = true;
            }
        }
        finally
        {
            IsRunningTests = false;
            _testsCancellation?.Dispose();
            _testsCancellation = null;
            // The summary is rebuilt here as well, so it is correct even if a test run exits early
            // with an exception.
            UpdateTestsSummary();
        }
    }

    private void StopTests()
    {
        // Cancelling alone does not finish a test that is waiting on a dialog; closing any open
        // dialog ends that await, and a non-Sim answer with a cancelled token is then recorded as
        // interrupted.
        _testsCancellation?.Cancel();

        if (PhysicalTestsSafetyDialog.IsOpen)
            PhysicalTestsSafetyDialog.CloseCommand.Execute().Subscribe();

        if (TestConfirmationDialog.IsOpen)
            TestConfirmationDialog.CloseCommand.Execute().Subscribe();
    }

    /// <summary>
    /// Executa um único teste, resolvendo a confirmação de segurança (primeira vez na
    /// sessão) e o passo do usuário sim/não (ex.: "o som foi emitido só uma vez?") —
    /// usado tanto pelo lote quanto por "Testar este" por linha.
    /// </summary>
    internal async Task<MachineTestStatus> RunSingleTestAsync(MachineTestItem item, CancellationToken ct = default)
    {
        // A non-null reason fails the test without running it or asking for confirmation, and the
        // reason becomes its Detail.
        string? blockingReason = _options.GetBlockingReason();
        if (blockingReason is not null)
        {
            item.Status = MachineTestStatus.Falhou;
            item.Detail = blockingReason;
            UpdateTestsSummary();
            return item.Status;
        }

        if (item.RequiresSafetyConfirmation && !_physicalTestsConfirmedThisSession)
        {
            PhysicalTestsSafetyDialog.Message = _options.SafetyMessage;
            PopupDialogResult safety = await PhysicalTestsSafetyDialog.OpenAsync();

            if (safety != PopupDialogResult.Sim)
            {
                item.Status = MachineTestStatus.Pulado;
                // The same non-Sim answer gets a different message depending on the token:
                // interrupted by Stop versus declined by the operator.
                item.Detail = ct.IsCancellationRequested
                    ? "Pulado: execução interrompida pelo usuário."
                    : "Pulado: confirmação de segurança recusada.";
                UpdateTestsSummary();
                return item.Status;
            }

            _physicalTestsConfirmedThisSession = true;
        }

        item.Status = MachineTestStatus.Executando;
        item.Detail = string.Empty;

        MachineTestOutcome outcome;
        try
        {
            // An exception from the test is turned into a Falhou outcome with its message, so one
            // broken test doesn't stop the batch.
            outcome = await item.Execute();
        }
        catch (Exception ex)
        {
            outcome = MachineTestOutcome.Fail("Erro inesperado: " + ex.Message);
        }

        if (outcome.Kind == MachineTestResultKind.PrecisaConfirmacaoUsuario)
        {
            item.Status = MachineTestStatus.AguardandoConfirmacao;
            item.Detail = outcome.Detail;
            TestConfirmationDialog.Message = outcome.Detail;

            PopupDialogResult confirmation = await TestConfirmationDialog.OpenAsync();
            bool passed = confirmation == PopupDialogResult.Sim;

            // Only a negative answer is reclassified on cancellation; a "Passou" clicked before
            // Stop still counts as passed.
            if (!passed && ct.IsCancellationRequested)
            {
                // "Interromper teste" cancelou a suíte — o diálogo fecha sem passar
                // nem falhar, e o teste fica Pulado.
                item.Status = MachineTestStatus.Pulado;
                item.Detail = "Pulado: execução interrompida pelo usuário.";
            }
            else
            {
                item.Status = passed ? MachineTestStatus.Passou : MachineTestStatus.Falhou;
                item.Detail = passed
                    ? outcome.ConfirmedPassDetail ?? outcome.Detail
                    : outcome.ConfirmedFailDetail ?? outcome.Detail;
            }

            // Runs after the status is set, in all three cases (passed, failed or skipped), so
            // whatever the test opened gets closed.
            if (outcome.OnConfirmed is not null)
                await outcome.OnConfirmed();
        }
        else
        {
            // Any kind other than Passou or Aviso maps to Falhou, including values added later to
            // the enum.
            item.Status = outcome.Kind switch
            {
                MachineTestResultKind.Passou => MachineTestStatus.Passou,
                MachineTestResultKind.Aviso => MachineTestStatus.Aviso,
                _ => MachineTestStatus.Falhou
            };
            item.Detail = outcome.Detail;
        }

        UpdateTestsSummary();
        return item.Status;
    }

    private void UpdateTestsSummary()
    {
        if (Tests.Count == 0)
        {
            TestsSummary = string.Empty;
            return;
        }

        // Executando, AguardandoConfirmacao and NaoExecutado are not counted separately; they show
        // only in the total. For example, 5 tests with 3 passed, 1 failed and 1 not run give "3
        // passaram, 1 falharam, 0 com aviso, 0 pulados — 5 testes no total."
        int passed = Tests.Count(t => t.Status == MachineTestStatus.Passou);
        int failed = Tests.Count(t => t.Status == MachineTestStatus.Falhou);
        int warnings = Tests.Count(t => t.Status == MachineTestStatus.Aviso);
        int skipped = Tests.Count(t => t.Status == MachineTestStatus.Pulado);

        TestsSummary = $"{passed} passaram, {failed} falharam, {warnings} com aviso, {skipped} pulados — {Tests.Count} testes no total.";
    }

    private async Task DownloadTestReportAsync()
    {
        IReadOnlyList<string>? headerLines = _options.GetReportHeaderLines();
        // A null header list cancels the download before any name is built or anything is saved.
        if (headerLines is null)
            return;

        string timestamp = DateTime.Now.ToString("yyyy-MM-dd-HHmm");
        // Spaces anywhere in the name become hyphens, so a machine named "Laser A1" yields
        // "relatorio-testes-Laser-A1-" followed by the timestamp and ".txt".
        string fileName = $"relatorio-testes-{_options.GetMachineName()}-{timestamp}.txt".Replace(' ', '-');

        await _options.SaveReportAsync(fileName, BuildTestReport(headerLines));
    }

    internal string BuildTestReport(IReadOnlyList<string> headerLines)
    {
        StringBuilder sb = new();
        sb.AppendLine("RELATÓRIO DE TESTES AUTOMATIZADOS - DorleLix");
        sb.AppendLine(new string('=', 48));
        sb.AppendLine($"Data: {DateTime.Now:dd/MM/yyyy HH:mm}");

        foreach (string line in headerLines)
            sb.AppendLine(line);

        sb.AppendLine($"Versão do DorleLix: {_options.AppVersion}");
        sb.AppendLine();
        // Reuses the current summary instead of recounting, so it matches the last
        // UpdateTestsSummary call.
        sb.AppendLine(TestsSummary);
        sb.AppendLine();

        // A fixed order keeps the report's sections stable no matter how the catalog was ordered;
        // tests of any other category are not listed.
        foreach (MachineTestCategory category in new[]
            {
                MachineTestCategory.Comunicacao, MachineTestCategory.Sensores,
                MachineTestCategory.Atuadores, MachineTestCategory.Movimentacao
            })
        {
            List<MachineTestItem> items = Tests.Where(t => t.Category == category).ToList();
            if (items.Count == 0)
                continue;

            sb.AppendLine($"-- {GetCategoryLabel(category)} --");
            foreach (MachineTestItem item in items)
            {
                sb.AppendLine($"[{GetStatusLabel(item.Status)}] {item.Name}");
                // Detail goes on its own indented line and only when it has visible text, so tests
                // without a message take a single line.
                if (!string.IsNullOrWhiteSpace(item.Detail))
                    sb.AppendLine($"    {item.Detail}");
            }
            sb.AppendLine();
        }

        return sb.ToString();
    }

    /// <summary>
    /// Falls back to the enum name, so an unmapped category still gets a heading.
    /// </summary>
    private static string GetCategoryLabel(MachineTestCategory category) => category switch
    {
        MachineTestCategory.Comunicacao => "Comunicação",
        MachineTestCategory.Sensores => "Sensores",
        MachineTestCategory.Atuadores => "Atuadores",
        MachineTestCategory.Movimentacao => "Movimentação",
        _ => category.ToString()
    };

    /// <summary>
    /// Uppercase labels for the text report, separate from the per-row StatusLabel shown in the
    /// table.
    /// </summary>
    private static string GetStatusLabel(MachineTestStatus status) => status switch
    {
        MachineTestStatus.Passou => "PASSOU",
        MachineTestStatus.Falhou => "FALHOU",
        MachineTestStatus.Aviso => "AVISO",
        MachineTestStatus.Pulado => "PULADO",
        MachineTestStatus.AguardandoConfirmacao => "AGUARDANDO CONFIRMAÇÃO",
        _ => "NÃO EXECUTADO"
    };
}
