using GalvoGarritixDLL.Models;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace GalvoGarritixDLL
{
    /// <summary>
    /// Starts and stops the GalvoControllerAPI backend, which lies beside the application
    /// (GalvoControllerAPI.exe on Windows, GalvoControllerAPI elsewhere), and relays its output lines.
    /// </summary>
    public class GalvoApiServer
    {
        private const string ProcessName = "GalvoControllerAPI";

        private static readonly string ExecutablePath = Path.Combine(AppContext.BaseDirectory,
            OperatingSystem.IsWindows() ? ProcessName + ".exe" : ProcessName);

        private Process? _process;

        /// <summary>
        /// Handed to the backend at Start, so it can reconnect the ESP32 by itself.
        /// </summary>
        public EspBluetoothOptions BluetoothOptions { get; set; } = new();

        public event Action<string>? OnOutput;
        public event Action<string>? OnError;

        public void Start(int parentPid, int port)
        {
            var startInfo = new ProcessStartInfo(ExecutablePath)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = AppContext.BaseDirectory,
            };
            foreach (var arg in new[]
                     {
                         "--port", port.ToString(), "--parent-pid", parentPid.ToString(),
                         "--esp-auto-connect", BluetoothOptions.AutoConnect.ToString(),
                         "--esp-address", BluetoothOptions.Address, "--esp-name", BluetoothOptions.Name,
                     })
                startInfo.ArgumentList.Add(arg);

            _process = new Process { StartInfo = startInfo };
            _process.OutputDataReceived += (_, e) => { if (e.Data != null) OnOutput?.Invoke(e.Data); };
            _process.ErrorDataReceived += (_, e) => { if (e.Data != null) OnError?.Invoke(e.Data); };
            _process.Start();
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
        }

        /// <summary>
        /// Ends the process this instance started and waits for it to exit.
        /// </summary>
        public void Stop()
        {
            if (_process == null)
                return;

            Kill(_process);
            _process.Dispose();
            _process = null;
        }

        /// <summary>
        /// Ends every backend started from this application's folder, including ones left by an
        /// earlier run.
        /// </summary>
        public void StopAll()
        {
            foreach (var process in FindBackendProcesses())
            {
                Kill(process);
                process.Dispose();
            }
        }

        public static bool IsProcessRunning() => FindBackendProcesses().Any();

        private static Process[] FindBackendProcesses() =>
            Process.GetProcessesByName(ProcessName).Where(IsOwnBackend).ToArray();

        private static bool IsOwnBackend(Process process)
        {
            // Backends of other installations (another folder) are left alone.
            try
            {
                return !process.HasExited && string.Equals(process.MainModule?.FileName, ExecutablePath,
                    OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static void Kill(Process process)
        {
            try
            {
                if (!process.HasExited)
                {
                    process.Kill(entireProcessTree: true);
                    process.WaitForExit(5000);
                }
            }
            catch (Exception)
            {
                // Already gone, or not ours to end.
            }
        }
    }
}
