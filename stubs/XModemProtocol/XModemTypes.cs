// Stands in for the states, abort reasons and event data of the XModemProtocol package (not served here).
namespace XModemProtocol;

public enum XModemStates
{
    Idle,
    /// <summary>Waiting for the receiver to ask for the first packet.</summary>
    Initializing,
    Sending,
    /// <summary>Every packet was acknowledged; EOT sent, waiting for its acknowledgement.</summary>
    WaitingForCompletion
}

public enum XModemAbortReason
{
    /// <summary>CancelOperation was called on this side.</summary>
    CancelRequested,
    /// <summary>The receiver sent the CAN bytes.</summary>
    ExternalCancellation,
    InitializationTimeout,
    PacketTransferTimeout,
    /// <summary>The receiver refused the same packet too many times.</summary>
    RetriesExhausted
}

public class PacketsBuiltEventArgs(List<byte[]> packets) : EventArgs
{
    public List<byte[]> Packets { get; } = packets;
}

public class PacketToSendEventArgs(int packetNumber, byte[] packet) : EventArgs
{
    /// <summary>1-based index of the packet in the file (not wrapped at 256).</summary>
    public int PacketNumber { get; } = packetNumber;
    public byte[] Packet { get; } = packet;
}

public class StateUpdatedEventArgs(XModemStates state) : EventArgs
{
    public XModemStates State { get; } = state;
}

public class CompletedEventArgs : EventArgs
{
}

public class AbortedEventArgs(XModemAbortReason reason) : EventArgs
{
    public XModemAbortReason Reason { get; } = reason;
}
