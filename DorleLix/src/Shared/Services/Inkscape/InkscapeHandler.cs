using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CliWrap;
using CliWrap.Buffered;

namespace DorleLix.Modules.Shared.Services;

/// <summary>
/// Localiza o Inkscape instalado e executa comandos nele. Procura primeiro a cópia que acompanha
/// o programa, depois o PATH e, no Windows, a pasta padrão de instalação. Sem executável,
/// <see cref="InkscapePath"/> fica vazio.
/// </summary>
public sealed class InkscapeHandler
{
    public static InkscapeHandler Singleton { get; } = new();

    /// <summary>Caminho completo do executável, ou vazio quando não foi encontrado.</summary>
    public string InkscapePath { get; }

    private InkscapeHandler()
    {
        InkscapePath = FindInkscape();
    }

    /// <summary>
    /// Executa o Inkscape com a linha de argumentos dada (por exemplo a de
    /// <see cref="InkscapeActionsBuilder.Build"/>) e espera ele terminar.
    /// A espera roda fora do contexto de quem chama: na thread da interface, uma continuação
    /// devolvida a ela travaria a espera.
    /// </summary>
    public void ExecuteCommand(string arguments) =>
        Task.Run(() => ExecuteCommandAsync(arguments, null)).GetAwaiter().GetResult();

    /// <summary>
    /// Executa o Inkscape com a linha de argumentos dada; <paramref name="standardInput"/>, quando
    /// informado, vai para a entrada padrão (as ações do modo <c>--shell</c>). Um código de saída
    /// diferente de zero não lança: quem chama julga o resultado pelos arquivos gerados.
    /// </summary>
    /// <returns>Tudo o que o Inkscape escreveu na saída e na saída de erro.</returns>
    public async Task<string> ExecuteCommandAsync(string arguments, string? standardInput,
        CancellationToken cancellationToken = default)
    {
        if (InkscapePath.Length == 0)
            throw new InvalidOperationException("O Inkscape não foi encontrado.");

        var command = Cli.Wrap(InkscapePath)
            .WithArguments(arguments)
            .WithValidation(CommandResultValidation.None);
        if (standardInput != null)
            command = command.WithStandardInputPipe(PipeSource.FromString(standardInput, Encoding.UTF8));

        BufferedCommandResult result = await command.ExecuteBufferedAsync(Encoding.UTF8, cancellationToken)
            .ConfigureAwait(false);
        return result.StandardOutput + "\n" + result.StandardError;
    }

    /// <summary>Versão informada pelo próprio Inkscape (ex.: "Inkscape 1.2.2 (...)"), ou vazio.</summary>
    public async Task<string> GetVersionAsync()
    {
        if (InkscapePath.Length == 0)
            return string.Empty;
        try
        {
            string output = await ExecuteCommandAsync("--version", null).ConfigureAwait(false);
            // The version line comes on standard output; warnings on the error stream follow it.
            foreach (string line in output.Split('\n'))
            {
                if (line.StartsWith("Inkscape", StringComparison.OrdinalIgnoreCase))
                    return line.Trim();
            }
            return string.Empty;
        }
        catch (Exception)
        {
            return string.Empty;
        }
    }

    private static string FindInkscape()
    {
        bool windows = OperatingSystem.IsWindows();
        string[] names = windows ? ["inkscape.com", "inkscape.exe"] : ["inkscape"];

        // A copy shipped beside the program wins over any installed one.
        foreach (string name in names)
        {
            string bundled = Path.Combine(AppContext.BaseDirectory, "Resources", "Inkscape", "bin", name);
            if (File.Exists(bundled))
                return bundled;
        }

        foreach (string directory in (Environment.GetEnvironmentVariable("PATH") ?? string.Empty)
                     .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            foreach (string name in names)
            {
                string candidate = Path.Combine(directory.Trim('"'), name);
                if (File.Exists(candidate))
                    return candidate;
            }
        }

        if (windows)
        {
            foreach (var folder in new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 })
            {
                string candidate = Path.Combine(Environment.GetFolderPath(folder), "Inkscape", "bin", "inkscape.exe");
                if (File.Exists(candidate))
                    return candidate;
            }
        }

        return string.Empty;
    }
}
