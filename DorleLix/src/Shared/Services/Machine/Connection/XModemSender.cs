/*
 * Sends a byte array through the XModem library and turns how the run ended into an XModemOutcome.
 * Send builds an XModemCommunicator and subscribes to its events to count packets, report progress
 * and stamp the time of the last activity. It then runs the library's blocking Send while a timer
 * watchdog cancels the transfer if activity stops for too long. XModemTimeouts supplies those
 * limits. Cancel may be called from another thread: it sets a volatile flag that is acted on at
 * the next packet.
 */
using XModemProtocol;
using XModemProtocol.Communication;
using XModemProtocol.Options;

namespace DorleLix.Modules.Shared.Services.Machine.Connection;

internal sealed class XModemTimeouts
{
    /// <summary>How long can pass without visible progress while the XModem state is transmitting.</summary>
    public TimeSpan NoProgress { get; init; } = TimeSpan.FromSeconds(10);

    /// <summary>How long to wait for the board's final acknowledgement once every packet was sent.</summary>
    public TimeSpan FinalAck { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>Time allowed for the receiver to start the transfer before XModem gives up.</summary>
    public int InitializationMs { get; init; } = 10_000;

    /// <summary>How often the watchdog checks for progress.</summary>
    public TimeSpan WatchdogPoll { get; init; } = TimeSpan.FromMilliseconds(250);
}

internal sealed class XModemSender
{
    public const int CancellationBytesRequired = 3;
    private readonly ICommunicator _communicator;
    private readonly XModemTimeouts _timeouts;
    private volatile bool _cancelRequested;
    private volatile XModemCommunicator? _xmodem;

    public XModemSender(ICommunicator communicator, XModemTimeouts? timeouts = null)
    {
        _communicator = communicator;
        _timeouts = timeouts ?? new XModemTimeouts();
    }

    public void Cancel()
    {
        _cancelRequested = true;
        _xmodem?.CancelOperation();
    }

    public XModemOutcome Send(byte[] data, IProgress<int>? progress)
    {
        EnsureConfigurationManagerDependency();

        bool completed = false;
        XModemAbortReason? abortReason = null;
        int stalled = 0;
        int totalPacketCount = 0;
        int sentPacketCount = 0;
        int? lastSentPacketNumber = null;
        // Event handlers write this stamp and the timer thread reads it, so both sides use
        // Volatile to see the latest tick count.
        long lastProgressAt = Environment.TickCount64;
        UploadProgressReporter? packetProgressReporter = null;
        void markProgress() => Volatile.Write(ref lastProgressAt, Environment.TickCount64);

        var xmodem = new XModemCommunicator(_communicator) { Options = new XModemProtocolOptions {
            CancellationBytesRequired = CancellationBytesRequired,
            SenderInitializationTimeout = _timeouts.InitializationMs
        } };
        _xmodem = xmodem;
        xmodem.PacketsBuilt += (_, e) =>
        {
            totalPacketCount = e.Packets.Count;
            packetProgressReporter = new UploadProgressReporter(totalPacketCount, progress);
        };
        xmodem.PacketToSend += (_, e) =>
        {
            // The user's cancel takes effect at the next packet the library is about to send.
            if (_cancelRequested)
            {
                xmodem.CancelOperation();
            }
            else
            {
                markProgress();
                // A resend of the same packet refreshes the stall clock but does not advance progress.
                if (lastSentPacketNumber != e.PacketNumber)
                {
                    lastSentPacketNumber = e.PacketNumber;
                    packetProgressReporter?.ReportCompleted(++sentPacketCount);
                }
            }
        };
        // Any state change also refreshes the stall clock, not only packet sends.
        xmodem.StateUpdated += (_, _) => markProgress();
        xmodem.Completed += (_, _) => {
            completed = true;
            packetProgressReporter?.ReportCompleted(totalPacketCount);
        };
        xmodem.Aborted += (_, e) => { abortReason = e.Reason; progress?.Report(0); };
        xmodem.Data = data;

        using var watchdog = new Timer(_ =>
        {
            XModemStates state = xmodem.State;
            // Only sending and waiting for completion are watched, since initialization has its
            // own library timeout from InitializationMs.
            if (state is not (XModemStates.Sending or XModemStates.WaitingForCompletion))
            {
                return;
            }

            // Once every packet has gone out, the longer FinalAck limit applies. For example, with
            // 40 of 40 packets sent the defaults allow 30 s instead of 10 s.
            TimeSpan timeout = totalPacketCount > 0 && sentPacketCount >= totalPacketCount
                ? _timeouts.FinalAck
                : _timeouts.NoProgress;
            long sinceProgress = Environment.TickCount64 - Volatile.Read(ref lastProgressAt);
            // Interlocked.Exchange lets only the first expired tick set stalled and cancel, even
            // if later ticks also see the timeout.
            if (TimeSpan.FromMilliseconds(sinceProgress) >= timeout && Interlocked.Exchange(ref stalled, 1) == 0)
            {
                xmodem.CancelOperation();
            }
        }, null, _timeouts.WatchdogPoll, _timeouts.WatchdogPoll);

        try
        {
            xmodem.Send();
            // If Send returns while the library is not Idle, the operation is cancelled so nothing
            // keeps running past this call.
            if (xmodem.State != XModemStates.Idle)
            {
                xmodem.CancelOperation();
            }
        }
        finally
        {
            _xmodem = null;
        }

        // The checks run in order: success first, then the user's cancel, then a watchdog stall,
        // and last the library's abort reason.
        if (completed && abortReason is null && !_cancelRequested)
        {
            return XModemOutcome.Completed;
        }

        if (_cancelRequested)
        {
            return XModemOutcome.CancelledByUser;
        }

        if (Volatile.Read(ref stalled) == 1)
        {
            return XModemOutcome.NoProgress;
        }

        // A timeout before any packet was sent means the board never began receiving, so it is
        // NotReady. After the first packet it counts as NoProgress.
        return abortReason switch
        {
            XModemAbortReason.ExternalCancellation => XModemOutcome.BoardCancelled,
            XModemAbortReason.InitializationTimeout or XModemAbortReason.PacketTransferTimeout =>
                sentPacketCount == 0 ? XModemOutcome.NotReady : XModemOutcome.NoProgress,
            _ => XModemOutcome.Failed
        };
    }

    private static void EnsureConfigurationManagerDependency() { }

}
