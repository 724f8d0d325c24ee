using System;
using System.Collections.Generic;

namespace DorleLix.Modules.Shared.Services.Updates;

/// <summary>O manifesto de um canal: a versão publicada, as notas e um pacote por arquitetura.</summary>
public sealed class UpdateManifest
{
    public string Version { get; set; } = string.Empty;
    public string? Notes { get; set; }
    public List<UpdatePackage> Packages { get; set; } = [];
}

/// <summary>Um instalador publicado. <see cref="Url"/> pode ser relativo ao manifesto.</summary>
public sealed class UpdatePackage
{
    /// <summary>"x64" ou "arm64".</summary>
    public string Arch { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
    public long Size { get; set; }
    public string Sha256 { get; set; } = string.Empty;
}

/// <summary>Manifest and Package are set only when Status is Available; Error only when Failed.</summary>
public sealed record UpdateCheckResult(UpdateCheckStatus Status, UpdateManifest? Manifest = null, UpdatePackage? Package = null, string? Error = null);

/// <summary>Falha ao baixar, com a mensagem já em português para a tela.</summary>
public class UpdateException : Exception
{
    public UpdateException(string message, Exception? inner = null) : base(message, inner)
    {
    }
}

/// <summary>Uma tentativa de instalação, lida na próxima abertura para dizer como terminou.</summary>
public sealed record UpdateAttempt(string Version, string? InstallerLog = null, string? Error = null, bool NeedsAdmin = false);
