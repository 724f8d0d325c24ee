// Stands in for XModemProtocol.XModemCommunicator from the XModemProtocol package (not served here).
// Sends Data by XMODEM: 128-byte packets with a CRC-16 when the receiver starts with 'C', with an
// arithmetic checksum when it starts with NAK. Send blocks until the transfer completes or aborts.
using XModemProtocol.Communication;
using XModemProtocol.Options;

namespace XModemProtocol;

public class XModemCommunicator
{
    private const byte SOH = 0x01, EOT = 0x04, ACK = 0x06, NAK = 0x15, CAN = 0x18, SUB = 0x1A, C = (byte)'C';
    private const int PacketSize = 128;
    private const int ResponseTimeoutMs = 10_000;
    private const int MaxRetries = 10;
    private const int PollMs = 100;

    private readonly ICommunicator _communicator;
    private volatile bool _cancelRequested;
    private volatile XModemStates _state = XModemStates.Idle;
    private int _cancelBytesSeen;

    public XModemCommunicator(ICommunicator communicator)
    {
        _communicator = communicator;
    }

    public XModemProtocolOptions Options { get; set; } = new();
    public byte[] Data { get; set; } = [];
    public XModemStates State => _state;

    public event EventHandler<PacketsBuiltEventArgs>? PacketsBuilt;
    public event EventHandler<PacketToSendEventArgs>? PacketToSend;
    public event EventHandler<StateUpdatedEventArgs>? StateUpdated;
    public event EventHandler<CompletedEventArgs>? Completed;
    public event EventHandler<AbortedEventArgs>? Aborted;

    /// <summary>Stops a running Send from any thread: CAN bytes are sent and Aborted is raised.</summary>
    public void CancelOperation() => _cancelRequested = true;

    public void Send()
    {
        _cancelRequested = false;
        _cancelBytesSeen = 0;
        SetState(XModemStates.Initializing);

        // The receiver chooses the check: 'C' asks for CRC-16, NAK for the checksum.
        bool? useCrc = null;
        var deadline = Environment.TickCount64 + Options.SenderInitializationTimeout;
        while (useCrc == null)
        {
            var response = Read(deadline);
            if (response is Response.Aborted)
                return;
            if (response is Response.Timeout)
            {
                Abort(XModemAbortReason.InitializationTimeout);
                return;
            }
            if (response is Response.Byte b && (b.Value == C || b.Value == NAK))
                useCrc = b.Value == C;
        }

        var packets = BuildPackets(useCrc.Value);
        PacketsBuilt?.Invoke(this, new PacketsBuiltEventArgs(packets));
        SetState(XModemStates.Sending);

        for (int i = 0; i < packets.Count; i++)
        {
            if (!Transmit(packets[i], () => PacketToSend?.Invoke(this, new PacketToSendEventArgs(i + 1, packets[i]))))
                return;
        }

        SetState(XModemStates.WaitingForCompletion);
        if (!Transmit([EOT], null))
            return;
        SetState(XModemStates.Idle);
        Completed?.Invoke(this, new CompletedEventArgs());
    }

    /// <summary>Writes <paramref name="bytes"/> until ACKed; false when the transfer was aborted.</summary>
    private bool Transmit(byte[] bytes, Action? beforeWrite)
    {
        for (int attempt = 0; attempt < MaxRetries; attempt++)
        {
            beforeWrite?.Invoke();
            if (_cancelRequested)
            {
                // Read sees the request first: it sends the CAN bytes and raises Aborted.
                Read(0);
                return false;
            }
            _communicator.Write(bytes);
            var deadline = Environment.TickCount64 + ResponseTimeoutMs;
            while (true)
            {
                var response = Read(deadline);
                if (response is Response.Aborted)
                    return false;
                if (response is Response.Timeout || response is Response.Byte { Value: NAK })
                    break;
                if (response is Response.Byte { Value: ACK })
                    return true;
                // Anything else (a late 'C', line noise) is skipped.
            }
            if (attempt == MaxRetries - 1)
            {
                Abort(deadline <= Environment.TickCount64 ? XModemAbortReason.PacketTransferTimeout : XModemAbortReason.RetriesExhausted);
                return false;
            }
        }
        return false;
    }

    private abstract record Response
    {
        public sealed record Byte(byte Value) : Response;
        public sealed record Timeout : Response;
        public sealed record Aborted : Response;
    }

    /// <summary>
    /// The next byte before <paramref name="deadline"/>. A local cancel or the receiver's CAN bytes
    /// abort the transfer and give Aborted.
    /// </summary>
    private Response Read(long deadline)
    {
        while (true)
        {
            if (_cancelRequested)
            {
                _communicator.Write(Enumerable.Repeat(CAN, Options.CancellationBytesRequired).ToArray());
                Abort(XModemAbortReason.CancelRequested);
                return new Response.Aborted();
            }
            var remaining = deadline - Environment.TickCount64;
            if (remaining <= 0)
                return new Response.Timeout();
            var value = _communicator.ReadByte((int)Math.Min(PollMs, remaining));
            if (value < 0)
                continue;
            if (value != CAN)
            {
                _cancelBytesSeen = 0;
                return new Response.Byte((byte)value);
            }
            if (++_cancelBytesSeen >= Options.CancellationBytesRequired)
            {
                Abort(XModemAbortReason.ExternalCancellation);
                return new Response.Aborted();
            }
        }
    }

    private List<byte[]> BuildPackets(bool useCrc)
    {
        var packets = new List<byte[]>();
        for (int offset = 0, number = 1; offset < Data.Length; offset += PacketSize, number++)
        {
            var packet = new byte[3 + PacketSize + (useCrc ? 2 : 1)];
            packet[0] = SOH;
            packet[1] = (byte)number;
            packet[2] = (byte)(255 - (byte)number);
            var length = Math.Min(PacketSize, Data.Length - offset);
            Array.Copy(Data, offset, packet, 3, length);
            // The last packet is padded with SUB (Ctrl-Z).
            Array.Fill(packet, SUB, 3 + length, PacketSize - length);
            var body = packet.AsSpan(3, PacketSize);
            if (useCrc)
            {
                var crc = Crc16(body);
                packet[^2] = (byte)(crc >> 8);
                packet[^1] = (byte)crc;
            }
            else
            {
                byte sum = 0;
                foreach (var b in body)
                    sum += b;
                packet[^1] = sum;
            }
            packets.Add(packet);
        }
        return packets;
    }

    /// <summary>CRC-16/XMODEM: polynomial 0x1021, initial value 0.</summary>
    private static ushort Crc16(ReadOnlySpan<byte> data)
    {
        ushort crc = 0;
        foreach (var b in data)
        {
            crc ^= (ushort)(b << 8);
            for (int bit = 0; bit < 8; bit++)
                crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
        }
        return crc;
    }

    private void SetState(XModemStates state)
    {
        _state = state;
        StateUpdated?.Invoke(this, new StateUpdatedEventArgs(state));
    }

    private void Abort(XModemAbortReason reason)
    {
        SetState(XModemStates.Idle);
        Aborted?.Invoke(this, new AbortedEventArgs(reason));
    }
}
