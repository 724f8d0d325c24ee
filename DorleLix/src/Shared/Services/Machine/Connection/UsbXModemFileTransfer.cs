/*
 * Uploads a file over a USB serial port. Send writes an upload command carrying the file name and
 * waits until the board prints its ready message. It then hands the port to an XModemSender for
 * the packet transfer. Cancel may come from another thread: it sets a shared volatile flag that
 * the ready wait checks, and it forwards the cancel to the active sender if there is one.
 */
using System.IO.Ports;
using System.Text;
using XModemProtocol.Communication;

namespace DorleLix.Modules.Shared.Services.Machine.Connection;

internal sealed class UsbXModemFileTransfer
{
    private const int ReadyTimeoutMs = 20000;
    private const string UploadCommand = "[ESP775]";
    private const string ReadyMessage = "[MSG:Ready to transfer file]";
    private readonly SerialPort _serial;

    private volatile bool _cancelRequested;

    private volatile XModemSender? _sender;

    public UsbXModemFileTransfer(SerialPort serial)
    {
        _serial = serial;
    }

    public XModemOutcome Send(string fileName, byte[] data, IProgress<int>? progress)
    {
        if (!_serial.IsOpen)
        {
            throw new IOException("Porta USB fechada.");
        }

        // Resetting the flag stops a cancel left over from an earlier upload from aborting this
        // one.
        _cancelRequested = false;
        progress?.Report(0);

        // Dropping stale input keeps earlier board output from being taken for the ready message
        // or for XModem replies.
        _serial.DiscardInBuffer();
        _serial.DiscardOutBuffer();
        string command = UploadCommand + fileName;
        _serial.WriteLine(command);

        progress?.Report(1);

        if (!WaitForTransferReady())
        {
            progress?.Report(0);
            // A cancel during the wait is reported as CancelledByUser, and a timeout as NotReady.
            return _cancelRequested ? XModemOutcome.CancelledByUser : XModemOutcome.NotReady;
        }

        var communicator = new XModemProtocol.Communication.Communicator(_serial);
        var xmodem = new XModemSender(communicator);
        _sender = xmodem;
        try
        {
            // A cancel that arrived after the ready wait but before _sender was set would
            // otherwise be lost, so it is applied here.
            if (_cancelRequested)
            {
                xmodem.Cancel();
            }

            return xmodem.Send(data, progress);
        }
        finally
        {
            _sender = null;
        }
    }

    public void Cancel()
    {
        _cancelRequested = true;
        _sender?.Cancel();
    }

    private bool WaitForTransferReady()
    {
        DateTime deadline = DateTime.UtcNow.AddMilliseconds(ReadyTimeoutMs);
        StringBuilder received = new();

        int previousTimeout = _serial.ReadTimeout;
        // Short 200 ms reads let the loop recheck the deadline and the cancel flag about five
        // times a second, and the old timeout is restored in finally.
        _serial.ReadTimeout = 200;

        try
        {
            while (DateTime.UtcNow < deadline && !_cancelRequested)
            {
                int value = ReadByteOrTimeout();
                if (value < 0)
                {
                    continue;
                }

                received.Append((char)value);

                if (received.ToString().Contains(ReadyMessage, StringComparison.Ordinal))
                {
                    return true;
                }

                // Trimming to the last message-length characters keeps the buffer bounded while
                // still holding any partial match that spans the trim.
                if (received.Length > ReadyMessage.Length * 2)
                {
                    received.Remove(0, received.Length - ReadyMessage.Length);
                }
            }
        }
        finally
        {
            _serial.ReadTimeout = previousTimeout;
        }

        return false;
    }

    private int ReadByteOrTimeout()
    {
        try
        {
            return _serial.ReadByte();
        }
        catch (TimeoutException)
        {
            return -1;
        }
    }
}
