using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Platform.Storage;
using DorleLix.Modules.Shared.Services;

namespace DorleLix.Modules.Shared.Components.MachineTests;

/// <summary>
/// Opções para instanciar o controle reutilizável <see cref="MachineTestSuite"/> em qualquer
/// página do app (Laser, Laser Fiber, Galvo, Ajustes, Utilidades...). Cada página entrega o
/// leitor das próprias configurações, os textos de segurança e o nome que identifica a máquina
/// no relatório; o controle resolve a parte comum de todas: travas do sistema, conexão aos
/// CLPs, telas embutidas e abas de diagnóstico.
/// </summary>
public sealed class MachineTestSuiteOptions
{
    /// <summary>
    /// Retorna uma mensagem curta quando o movimento manual deve ser
    /// bloqueado — por exemplo, varredura do laser em andamento — ou <c>null</c> quando está
    /// livre.
    /// </summary>
    public required Func<string> GetBlockingReason { get; init; }

    /// <summary>
    /// Texto de segurança exibido pelo controle de testes.
    /// </summary>
    public required string SafetyMessage { get; init; }

    /// <summary>
    /// Linhas lidas das configurações do equipamento para compor o cabeçalho do relatório
    /// (comprimento de onda e potência para o Laser; laser interno e lente f-theta para o Galvo).
    /// </summary>
    public required Func<IReadOnlyList<string>> GetReportHeaderLines { get; init; }

    /// <summary>
    /// Nome curto que identifica a máquina no relatório de testes — ex.: "Laser" ou
    /// "Laser Fiber". Cada página do app fornece o seu próprio.
    /// </summary>
    public required Func<string> GetMachineName { get; init; }

    /// <summary>
    /// Gravação do relatório de testes. Recebe (1) o nome de arquivo sugerido e (2) o
    /// conteúdo do relatório em texto. Cada página de máquina fornece a própria gravação.
    /// </summary>
    public required Func<string, string, Task> SaveReportAsync { get; init; }

    /// <summary>
    /// Nota de rodapé exibida em cada bloco de teste de varredura (XY/Z/Fóton): o aviso de
    /// tamanho do campo e de dimensão da peça até a lente. Opcional — vazio quando a máquina
    /// não tem referência a dar, caso em que o rodapé nem aparece.
    /// </summary>
    public string MovementSectionNote { get; init; } = string.Empty;

    /// <summary>
    /// Versão do aplicativo (ex.: "v5.0.0.0 Beta"), gravada como marca no relatório para
    /// registrar com qual versão cada teste manual foi feito. Opcional — quando vazia, a
    /// linha não entra no relatório.
    /// </summary>
    public string AppVersion { get; init; } = string.Empty;

    /// <summary>
    /// Atalho de conveniência para a gravação padrão com diálogo de arquivo: pede o caminho ao
    /// usuário com <paramref name="fileDialogService"/> e escreve o texto UTF-8; se o diálogo
    /// for cancelado, não faz nada.
    /// </summary>
    public static Func<string, string, Task> SaveWithFileDialog(IFileDialogService fileDialogService)
    {
        // The returned delegate captures the service and opens a new dialog on every call.
        // Failures while opening or writing the file propagate to whoever awaits SaveReportAsync.
        return async (suggestedName, content) =>
        {
            var file = await fileDialogService.SaveFilePickerAsync(
                new FilePickerSaveOptions
                {
                    Title = "Salvar relatório de testes",
                    DefaultExtension = "txt",
                    SuggestedFileName = suggestedName,
                    ShowOverwritePrompt = true
                });

            // A null file means the user cancelled the dialog. Returning normally leaves the
            // caller unable to tell a cancel from a completed save.
            if (file is null)
            {
                return;
            }

            await using var stream = await file.OpenWriteAsync();
            // Declared after the stream, so it is disposed first and flushes its buffered text
            // before the stream is disposed. Default StreamWriter encoding is UTF-8 without a
            // byte-order mark.
            using var writer = new StreamWriter(stream);
            // No explicit flush here; the text reaches the file only when the writer is disposed
            // at the end of this lambda.
            await writer.WriteAsync(content);
        };
    }
}
