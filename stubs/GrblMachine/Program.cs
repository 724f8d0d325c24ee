// Stands in for the Cartesian laser machine (GRBL controller + ESP3D-style WiFi board) so the
// app's USB serial and WiFi code can be run here. Serial: a pseudo-terminal linked at --serial.
// WiFi: HTTP and websocket on 127.0.0.1 (--http-port, --ws-port). Console lines change the
// signals the app watches: "door open", "door close", "sensor 1|2|3|0", "alarm".
using GrblMachine;

var opt = Options.Parse(args);
var machine = new Machine(opt);

SerialLink? serial = null;
if (opt.SerialPath != null)
{
    serial = new SerialLink(machine, opt.SerialPath);
    Console.WriteLine($"serial: {opt.SerialPath} -> {serial.PtyPath}");
}
if (opt.HttpPort > 0)
{
    WebLink.Start(machine, opt);
    Console.WriteLine($"wifi: http://127.0.0.1:{opt.HttpPort}/ ws://127.0.0.1:{opt.WsPort}/");
}
Console.WriteLine($"machine: {opt.Model} {opt.Firmware}");

using var stop = new CancellationTokenSource();
using var onInt = System.Runtime.InteropServices.PosixSignalRegistration.Create(
    System.Runtime.InteropServices.PosixSignal.SIGINT, e => { e.Cancel = true; stop.Cancel(); });
using var onTerm = System.Runtime.InteropServices.PosixSignalRegistration.Create(
    System.Runtime.InteropServices.PosixSignal.SIGTERM, e => { e.Cancel = true; stop.Cancel(); });
_ = Task.Run(() =>
{
    while (Console.ReadLine() is { } line)
    {
        var words = line.Trim().ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        switch (words)
        {
            case ["door", var state]: machine.SetDoor(state == "open"); break;
            case ["sensor", var code] when int.TryParse(code, out var n): machine.SetSensorError(n); break;
            case ["alarm"]: machine.RaiseAlarm(); break;
            case []: break;
            default: Console.WriteLine("commands: door open|close, sensor 1|2|3|0, alarm"); continue;
        }
        Console.WriteLine(machine.StatusReport());
    }
});
try { await Task.Delay(Timeout.Infinite, stop.Token); } catch (OperationCanceledException) { }
// The link is removed only while it still points at this run's terminal.
if (serial != null && new FileInfo(opt.SerialPath!).LinkTarget == serial.PtyPath) File.Delete(opt.SerialPath!);
Environment.Exit(0);

namespace GrblMachine
{
    public sealed class Options
    {
        public string? SerialPath { get; set; } = "/dev/ttyUSB0";
        public int HttpPort { get; set; } = 80;
        public int WsPort { get; set; } = 81;
        public string Model { get; set; } = "DueFlow2";
        public string Firmware { get; set; } = "V4.8.0";
        public bool DoorOpen { get; set; }
        public int SensorError { get; set; }
        public bool NoSd { get; set; }
        /// <summary>How many times faster than a real machine moves run (each move is capped at 2 s).</summary>
        public double Speed { get; set; } = 10;

        public static Options Parse(string[] args)
        {
            var o = new Options();
            for (int i = 0; i < args.Length; i++)
            {
                string Value() => i + 1 < args.Length ? args[++i] : throw new ArgumentException(args[i] + " needs a value");
                switch (args[i])
                {
                    case "--serial": o.SerialPath = Value(); break;
                    case "--no-serial": o.SerialPath = null; break;
                    case "--http-port": o.HttpPort = int.Parse(Value()); break;
                    case "--ws-port": o.WsPort = int.Parse(Value()); break;
                    case "--no-wifi": o.HttpPort = 0; break;
                    case "--model": o.Model = Value(); break;
                    case "--firmware": o.Firmware = Value(); break;
                    case "--door-open": o.DoorOpen = true; break;
                    case "--sensor-error": o.SensorError = int.Parse(Value()); break;
                    case "--no-sd": o.NoSd = true; break;
                    case "--speed": o.Speed = double.Parse(Value(), System.Globalization.CultureInfo.InvariantCulture); break;
                    default:
                        throw new ArgumentException($"unknown option {args[i]}; options: --serial PATH | --no-serial, " +
                            "--http-port N, --ws-port N | --no-wifi, --model NAME, --firmware VERSION, --door-open, " +
                            "--sensor-error 1|2|3, --no-sd, --speed FACTOR");
                }
            }
            return o;
        }
    }
}
