using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace DorleLix.Modules.Shared.Services.Machine.Connection;

public sealed class UploadFailedException : IOException
{
    public UploadFailedException(string userMessage) : base(userMessage)
    {
    }
}

/// <summary>
/// Writes the bytes in 16 KiB pieces and reports progress after each write, capped at 99%.
/// </summary>
internal sealed class UploadProgressByteArrayContent : ByteArrayContent
{
    // 16 KiB por chunk: TCP_NODELAY está ligado no listener, então cada WriteAsync vira
    // ~1-2 pacotes TCP — bom para barra de progresso fluida sem gerar milhares de pacotes.
    private const int UploadChunkSize = 16 * 1024;

    private readonly byte[] _fileBytes;
    private readonly UploadProgressReporter _progressReporter;

    public UploadProgressByteArrayContent(byte[] fileBytes, IProgress<int>? progress) : base(fileBytes)
    {
        // The same array is sent later, so the caller must not change it until the request
        // finishes.
        _fileBytes = fileBytes;
        _progressReporter = new UploadProgressReporter(fileBytes.Length, progress);
    }

    protected override Task SerializeToStreamAsync(Stream destination, TransportContext? context)
    {
        return SerializeToStreamAsync(destination, context, CancellationToken.None);
    }

    protected override async Task SerializeToStreamAsync(Stream destination, TransportContext? context, CancellationToken cancellationToken)
    {
        var bytesSent = 0;

        while (bytesSent < _fileBytes.Length)
        {
            // For example, 40,000 bytes go out as 16,384, 16,384 and then 7,232.
            var bytesToSend = Math.Min(UploadChunkSize, _fileBytes.Length - bytesSent);
            await destination.WriteAsync(_fileBytes.AsMemory(bytesSent, bytesToSend), cancellationToken);
            bytesSent += bytesToSend;
            // Counted once the stream accepts the write, not when the machine confirms receipt.
            _progressReporter.ReportCompleted(bytesSent);
        }
    }
}

/// <summary>
/// Turns unit counts into 0–99 percentages and reports only increases.
/// </summary>
internal sealed class UploadProgressReporter
{
    // O TCP aceita o arquivo antes da máquina concluir o comando e confirmar o envio.
    // Reservar 100% ao cliente deixava a barra atrás do SYNC/percentual real da máquina.
    private const int WaitingForMachineConfirmationProgress = 99;

    private readonly long _totalUnits;
    private readonly IProgress<int>? _progress;
    private int _lastReportedProgress;

    public UploadProgressReporter(long totalUnits, IProgress<int>? progress)
    {
        _totalUnits = totalUnits;
        _progress = progress;
    }

    public void ReportCompleted(long completedUnits)
    {
        // With no listener, or a total of zero (an empty file), nothing is reported.
        if (_progress == null || _totalUnits <= 0)
            return;

        var clampedUnits = Math.Clamp(completedUnits, 0L, _totalUnits);
        // Integer math in long, so large files don't overflow. Example: 16,384 of 40,000 gives
        // 1,622,016 / 40,000 = 40; the full file gives 99.
        var progressValue = (int)(clampedUnits * WaitingForMachineConfirmationProgress / _totalUnits);

        // Repeats and decreases are dropped, so a file sent in one piece reports 99 exactly once.
        if (progressValue <= _lastReportedProgress)
            return;

        _lastReportedProgress = progressValue;
        _progress.Report(progressValue);
    }
}
