/*
 * Describes a machine connection: a stream of incoming text, connect, disconnect, command sending
 * and file upload, with default members that let implementations omit the telemetry,
 * command-response and transfer-state parts.
 */
using System;
using System.Threading.Tasks;

namespace DorleLix.Modules.Shared.Services.Machine.Connection;

public interface IConnection
{
    IObservable<string> MessageReceived { get; }

    IObservable<string> TelemetryReceived => MessageReceived;

    /// <summary>
    /// By default nothing ever arrives here, so subscribers wait without error.
    /// </summary>
    IObservable<string> CommandResponseReceived => System.Reactive.Linq.Observable.Never<string>();

    void Connect();
    Task DisconnectAsync();
    void SendCommand(string command);
    void CancelPendingCommands();
    Task UploadFile(string fileName, string content, IProgress<int>? progress);

    bool IsUploadInProgress => false;

    bool IsDownloadInProgress => false;

    bool IsSdListInProgress => false;

    void BeginFileDownload()
    {
    }

    void EndFileDownload()
    {
    }

    void BeginSdListRead()
    {
    }

    void EndSdListRead()
    {
    }
}
