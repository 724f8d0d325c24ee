// Stands in for XModemProtocol.Options.XModemProtocolOptions from the XModemProtocol package (not served here).
namespace XModemProtocol.Options;

public class XModemProtocolOptions
{
    /// <summary>How many CAN bytes in a row cancel the transfer; the sender also sends this many to cancel.</summary>
    public int CancellationBytesRequired { get; set; } = 5;

    /// <summary>Milliseconds the sender waits for the receiver to ask for the first packet ('C' or NAK).</summary>
    public int SenderInitializationTimeout { get; set; } = 10_000;
}
