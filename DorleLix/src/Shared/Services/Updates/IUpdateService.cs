using System;
using System.Threading;
using System.Threading.Tasks;

namespace DorleLix.Modules.Shared.Services.Updates;

/// <summary>
/// Contrato do mecanismo de atualização (manual, sob demanda): verifica se há versão nova,
/// baixa o pacote e localiza um pacote já baixado.
/// </summary>
public interface IUpdateService
{
    /// <summary>Se o build sabe onde procurar atualizações (há URL de manifesto configurada).</summary>
    bool IsConfigured { get; }

    /// <summary>Consulta o manifesto do próprio canal (<paramref name="channel"/>) e diz se há versão mais nova, sem baixar nada.</summary>
    Task<UpdateCheckResult> CheckAsync(string channel, CancellationToken ct = default);

    /// <summary>Baixa o pacote da versão anunciada (progresso de 0 a 1) e devolve o caminho do arquivo pronto para instalar.</summary>
    Task<string> DownloadAsync(UpdateManifest manifest, UpdatePackage package, IProgress<double>? progress = null, CancellationToken ct = default);

    /// <summary>
    /// Procura um pacote da versão anunciada já baixado. Devolve o caminho, ou <c>null</c> se não há nenhum.
    /// </summary>
    Task<string?> FindDownloadedAsync(UpdateManifest manifest, UpdatePackage package, CancellationToken ct = default);
}

/// <summary>
/// Only Succeeded means the install attempt went through; None means no attempt was made.
/// </summary>
public enum UpdateAttemptOutcome
{
    None,
    Succeeded,
    Incomplete,
    NeedsAdmin,
    LaunchFailed
}

/// <summary>
/// NotConfigured corresponds to IsConfigured being false; Failed covers a check that could not
/// finish.
/// </summary>
public enum UpdateCheckStatus
{
    UpToDate,
    Available,
    Failed,
    NotConfigured
}
