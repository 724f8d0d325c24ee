// Stands in for XModemProtocol.Communication.ICommunicator / Communicator from the XModemProtocol package (not served here).
using System.IO.Ports;

namespace XModemProtocol.Communication;

/// <summary>The byte channel XModemCommunicator talks over.</summary>
public interface ICommunicator
{
    void Write(byte[] buffer);

    /// <summary>The next byte received, or -1 when none arrives within <paramref name="timeoutMs"/>.</summary>
    int ReadByte(int timeoutMs);
}

/// <summary>An ICommunicator over an open serial port.</summary>
public class Communicator : ICommunicator
{
    private readonly SerialPort _port;

    public Communicator(SerialPort port)
    {
        _port = port;
    }

    public void Write(byte[] buffer) => _port.Write(buffer, 0, buffer.Length);

    public int ReadByte(int timeoutMs)
    {
        int previousTimeout = _port.ReadTimeout;
        _port.ReadTimeout = Math.Max(1, timeoutMs);
        try
        {
            return _port.ReadByte();
        }
        catch (TimeoutException)
        {
            return -1;
        }
        finally
        {
            _port.ReadTimeout = previousTimeout;
        }
    }
}
