using System;
using System.IO;
using System.Text.Json;

namespace DorleLix.Modules.Shared.Services.Updates;

/// <summary>
/// Arquivo com a última tentativa de instalação. Quem dispara o instalador grava; a próxima
/// abertura lê, avalia contra a versão que está rodando e apaga quando deu certo.
/// </summary>
public sealed class UpdateAttemptLog
{
    private readonly string _filePath;

    public UpdateAttemptLog(string filePath)
    {
        _filePath = filePath;
    }

    /// <summary>Null when there is no file or it can't be read.</summary>
    public UpdateAttempt? Read()
    {
        try
        {
            return File.Exists(_filePath) ? JsonSerializer.Deserialize<UpdateAttempt>(File.ReadAllText(_filePath)) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    public void Clear()
    {
        try
        {
            File.Delete(_filePath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>The version now running equal to the attempted one means the install went through.</summary>
    public static UpdateAttemptOutcome Evaluate(UpdateAttempt? attempt, string currentVersion)
    {
        if (attempt is null)
            return UpdateAttemptOutcome.None;
        if (string.Equals(attempt.Version, currentVersion, StringComparison.OrdinalIgnoreCase))
            return UpdateAttemptOutcome.Succeeded;
        if (attempt.NeedsAdmin)
            return UpdateAttemptOutcome.NeedsAdmin;
        return string.IsNullOrEmpty(attempt.Error) ? UpdateAttemptOutcome.Incomplete : UpdateAttemptOutcome.LaunchFailed;
    }
}
