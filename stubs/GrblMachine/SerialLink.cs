// Stands in for the machine's USB serial port: a pseudo-terminal whose other end is linked at a
// device path (e.g. /dev/ttyUSB0). GRBL realtime bytes are taken as they arrive, lines are run
// in order, and "[ESP775]name" switches the port to an XMODEM receive onto the SD card.
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Text;

namespace GrblMachine;

/// <summary>
/// Emulates a serial device on a Unix pseudo-terminal. The constructor opens the master side, keeps
/// the slave side open in raw mode, points a symbolic link at it, and subscribes Write to the
/// machine's Broadcast event. One background thread polls the master and handles the GRBL realtime
/// characters ?, !, ~ and 0x18 straight away; 0x18 also drops queued and partial lines. It queues
/// all other text as lines split on CR, LF or CRLF. A second thread takes those lines in order,
/// sends [ESP commands to Machine.Esp and the rest to Machine.Line, and writes back each reply. A
/// line starting with [ESP775] makes that thread run an XMODEM receive: while it runs, the _xmodem
/// field sends every byte read into its queue, and the received file, minus trailing SUB padding,
/// is stored on the machine's SD card.
/// </summary>
public sealed class SerialLink
{
    const byte Soh = 0x01, Stx = 0x02, Eot = 0x04, Ack = 0x06, Nak = 0x15, Can = 0x18, Sub = 0x1A;
    const string UploadCommand = "[ESP775]";

    readonly Machine _machine;
    readonly int _master;
    readonly int _slave;
    readonly object _writeLock = new();
    readonly BlockingCollection<string> _lines = new();
    volatile BlockingCollection<byte>? _xmodem;

    public string PtyPath { get; }

    public SerialLink(Machine machine, string linkPath)
    {
        _machine = machine;
        _master = posix_openpt(O_RDWR | O_NOCTTY | O_NONBLOCK);
        if (_master < 0 || grantpt(_master) != 0 || unlockpt(_master) != 0)
            throw new IOException("No pseudo-terminal: errno " + Marshal.GetLastPInvokeError());
        PtyPath = Marshal.PtrToStringAnsi(ptsname(_master))!;
        // Held open so the terminal stays up while the app opens and closes the port.
        _slave = open(PtyPath, O_RDWR | O_NOCTTY);
        MakeRaw(_slave);

        if (File.Exists(linkPath) && new FileInfo(linkPath).LinkTarget == null)
            throw new IOException(linkPath + " exists and is not a link: choose another --serial path.");
        File.Delete(linkPath);
        File.CreateSymbolicLink(linkPath, PtyPath);

        machine.Broadcast += Write;
        new Thread(ReadLoop) { IsBackground = true, Name = "serial-read" }.Start();
        new Thread(LineLoop) { IsBackground = true, Name = "serial-lines" }.Start();
    }

    void ReadLoop()
    {
        var buffer = new byte[4096];
        var line = new StringBuilder();
        bool lastWasCr = false;
        while (true)
        {
            var n = ReadSome(buffer, 200);
            for (int i = 0; i < n; i++)
            {
                var b = buffer[i];
                if (_xmodem is { } xmodem)
                {
                    xmodem.Add(b);
                    continue;
                }

                var c = (char)b;
                if (c is '?' or '!' or '~' or '\u0018')
                {
                    if (c == '\u0018')
                    {
                        while (_lines.TryTake(out _)) { }
                        line.Clear();
                    }
                    if (_machine.Realtime(c) is { } reply) Write(reply);
                    continue;
                }

                if (c is '\n' or '\r')
                {
                    if (!(c == '\n' && lastWasCr)) _lines.Add(line.ToString());
                    line.Clear();
                }
                else line.Append(c);
                lastWasCr = c == '\r';
            }
        }
    }

    void LineLoop()
    {
        foreach (var line in _lines.GetConsumingEnumerable())
        {
            string? reply;
            if (line.StartsWith(UploadCommand, StringComparison.OrdinalIgnoreCase))
            {
                ReceiveXmodem(line[UploadCommand.Length..].Trim().TrimStart('/'));
                continue;
            }
            if (line.TrimStart().StartsWith("[ESP", StringComparison.OrdinalIgnoreCase))
            {
                var (ok, text) = _machine.Esp(line.Trim());
                reply = ok ? (text.Length > 0 ? text + "\r\n" : "") + "ok" : text;
            }
            else reply = _machine.Line(line);
            if (reply != null) Write(reply + "\r\n");
        }
    }

    // ---------------------------------------------------------------- XMODEM receiver

    /// <summary>
    /// Receives one file: 'C' asks for CRC-16 blocks (NAK, later, for checksum ones), 128-byte
    /// (SOH) and 1024-byte (STX) blocks are acknowledged, EOT ends it. The SUB padding of the last
    /// block is dropped. CAN CAN from the sender, or 10 s of silence, aborts it.
    /// </summary>
    void ReceiveXmodem(string fileName)
    {
        var bytes = new BlockingCollection<byte>();
        _xmodem = bytes;
        try
        {
            Write("[MSG:Ready to transfer file]\r\n");
            var data = new MemoryStream();
            bool crc = true, started = false;
            byte expected = 1;
            int silence = 0, invitations = 0;
            while (true)
            {
                int b = Next(bytes, 1000);
                if (b < 0)
                {
                    if (started ? ++silence >= 10 : ++invitations >= 16) return;
                    crc = started ? crc : invitations < 8;
                    WriteByte(started ? Nak : crc ? (byte)'C' : Nak);
                    continue;
                }
                silence = 0;
                if (b == Eot)
                {
                    WriteByte(Ack);
                    var content = data.ToArray();
                    var end = content.Length;
                    while (end > 0 && content[end - 1] == Sub) end--;
                    _machine.Sd.Write(fileName, content[..end]);
                    return;
                }
                if (b == Can)
                {
                    if (Next(bytes, 1000) == Can) return;
                    continue;
                }
                if (b != Soh && b != Stx) continue;

                var size = b == Soh ? 128 : 1024;
                var block = new byte[2 + size + (crc ? 2 : 1)];
                int got = 0;
                while (got < block.Length && Next(bytes, 1000) is var x && x >= 0) block[got++] = (byte)x;
                if (got < block.Length || block[0] != (byte)~block[1] || !Valid(block, size, crc))
                {
                    WriteByte(Nak);
                    continue;
                }
                started = true;
                if (block[0] == expected)
                {
                    data.Write(block, 2, size);
                    expected++;
                }
                else if (block[0] != (byte)(expected - 1))
                {
                    WriteBytes([Can, Can]);
                    return;
                }
                WriteByte(Ack);
            }
        }
        finally
        {
            _xmodem = null;
        }
    }

    static bool Valid(byte[] block, int size, bool crc)
    {
        if (!crc)
        {
            byte sum = 0;
            for (int i = 2; i < 2 + size; i++) sum += block[i];
            return sum == block[2 + size];
        }
        ushort c = 0;
        for (int i = 2; i < 2 + size; i++)
        {
            c ^= (ushort)(block[i] << 8);
            for (int k = 0; k < 8; k++) c = (c & 0x8000) != 0 ? (ushort)((c << 1) ^ 0x1021) : (ushort)(c << 1);
        }
        return block[2 + size] == c >> 8 && block[3 + size] == (c & 0xFF);
    }

    static int Next(BlockingCollection<byte> bytes, int timeoutMs) => bytes.TryTake(out var b, timeoutMs) ? b : -1;

    // ---------------------------------------------------------------- pty I/O

    public void Write(string text) => WriteBytes(Encoding.UTF8.GetBytes(text));
    void WriteByte(byte b) => WriteBytes([b]);

    /// <summary>
    /// Non-blocking: when nobody reads the port and its buffer is full, the rest is dropped after
    /// about a second instead of stopping the machine.
    /// </summary>
    unsafe void WriteBytes(byte[] data)
    {
        lock (_writeLock)
        {
            int offset = 0, waits = 0;
            fixed (byte* p = data)
                while (offset < data.Length && waits < 10)
                {
                    var n = (int)write(_master, p + offset, (nint)(data.Length - offset));
                    if (n > 0) offset += n;
                    else if (!Poll(_master, PollOut, 100)) waits++;
                }
        }
    }

    unsafe int ReadSome(byte[] buffer, int timeoutMs)
    {
        if (!Poll(_master, PollIn, timeoutMs)) return 0;
        fixed (byte* p = buffer)
            return Math.Max(0, (int)read(_master, p, buffer.Length));
    }

    static bool Poll(int fd, short events, int timeoutMs)
    {
        var pfd = new PollFd { Fd = fd, Events = events };
        return poll(ref pfd, 1, timeoutMs) > 0 && (pfd.Revents & events) != 0;
    }

    static void MakeRaw(int fd)
    {
        var termios = Marshal.AllocHGlobal(256);
        try
        {
            if (tcgetattr(fd, termios) != 0) return;
            cfmakeraw(termios);
            tcsetattr(fd, 0, termios);
        }
        finally
        {
            Marshal.FreeHGlobal(termios);
        }
    }

    const int O_RDWR = 2, O_NOCTTY = 0x100, O_NONBLOCK = 0x800;
    const short PollIn = 1, PollOut = 4;

    [StructLayout(LayoutKind.Sequential)]
    struct PollFd { public int Fd; public short Events; public short Revents; }

    [DllImport("libc", SetLastError = true)] static extern int posix_openpt(int flags);
    [DllImport("libc", SetLastError = true)] static extern int grantpt(int fd);
    [DllImport("libc", SetLastError = true)] static extern int unlockpt(int fd);
    [DllImport("libc")] static extern IntPtr ptsname(int fd);
    [DllImport("libc", SetLastError = true)] static extern int open(string path, int flags);
    [DllImport("libc", SetLastError = true)] static extern unsafe nint read(int fd, byte* buf, nint count);
    [DllImport("libc", SetLastError = true)] static extern unsafe nint write(int fd, byte* buf, nint count);
    [DllImport("libc", SetLastError = true)] static extern int poll(ref PollFd fds, ulong nfds, int timeout);
    [DllImport("libc")] static extern int tcgetattr(int fd, IntPtr termios);
    [DllImport("libc")] static extern int tcsetattr(int fd, int action, IntPtr termios);
    [DllImport("libc")] static extern void cfmakeraw(IntPtr termios);
}
