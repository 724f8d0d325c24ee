using GalvoGarritixDLL.MarkingQueueService;
using GalvoGarritixDLL.Models;
using GalvoGarritixDLL.Services;
using GalvoGarritixDLL.Utils;
using GalvoGarritixDLL.VirtualPrinter;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Sockets;
using System.Net;
using System.Threading.Tasks;
using System.Timers;

namespace GalvoGarritixDLL
{
    /// <summary>
    /// Provides a Singleton wrapper for the GalvoApiClient.
    /// Ensures only one instance of the API service lives inside C#.
    /// Provides automatic logging of requests and exceptions via events.
    /// </summary>
    public class GalvoApiService
    {
        /// <summary>
        /// Null until StartUp runs; every member that dereferences these with "!" throws
        /// NullReferenceException if called before Initialize.
        /// </summary>
        private GalvoApiClient? _client = null;
        private GalvoApiServer? _server = null;
        private MarkingQueueServiceManager? _queueService = null;

        // --- Event Definitions ---
        public event Action<string>? OnLog;
        public event Action<string>? OnWarning;
        public event Action<string>? OnError;
        public event Action<string>? OnRequestSent;
        public event Action<string>? OnResponseReceived;
        public event Action<ApiException>? OnApiException;
        public event Action<Exception>? OnExecuteException;
        /// <summary>
        /// Static, but only this singleton touches it; StartMonitoring disposes any previous timer
        /// before creating a new one.
        /// </summary>
        private static Timer? _monitorTimer = null;

        // PID of the host process, handed to the backend when it is started.
        private int _parentPid;

        // Guards against double-initialisation if Initialize() is called more than once.
        private bool _isInitialized = false;

        // Last ESP32 Bluetooth options, reapplied to the backend on every StartUp().
        private EspBluetoothOptions _espBluetoothOptions = new();

        // --- Singleton ---
        private static readonly Lazy<GalvoApiService> _instance = new(() => new GalvoApiService());
        /// <summary>
        /// Lazy defaults to thread-safe, run-once creation, so all callers share one instance.
        /// </summary>
        public static GalvoApiService Instance => _instance.Value;

        /// <summary>
        /// The local port allocated for this session's GalvoControllerAPI instance.
        /// </summary>
        public int ApiPort { get; private set; }

        private GalvoApiService()
        {
        }


        /// <summary>
        /// Call this explicitly to warm up the backend connection.
        /// </summary>
        /// <param name="parentPid">Parent process id to be notified when to shutdown</param>
        public void Initialize(int parentPid)
        {
            // A second call is ignored, including its parentPid; only ShutdownServer clears the
            // flag so Initialize can start things again.
            if (_isInitialized) return;
            _parentPid = parentPid;
            _isInitialized = true;
            StartUp();
        }

        /// <summary>
        /// Forcibly restarts the GalvoControllerAPI and ensures the socket is clear.
        /// </summary>
        private void StartUp()
        {
            // Pick a fresh ephemeral port so this session is fully isolated from any
            // previous instance that may still be running on the default port (51778).
            int port = FindAvailableLoopbackPort();
            // Changes on every StartUp, including monitor-triggered restarts, so callers must
            // re-read it rather than cache it.
            ApiPort = port;

            _server = new GalvoApiServer();
            // Field-by-field copy, so later edits to _espBluetoothOptions reach the backend only
            // on the next StartUp.
            _server.BluetoothOptions = new EspBluetoothOptions
            {
                AutoConnect = _espBluetoothOptions.AutoConnect,
                Address = _espBluetoothOptions.Address,
                Name = _espBluetoothOptions.Name,
            };
            // Runs before Start, so it can never act on the process this call launches.
            _server.StopAll();
            _server.Start(_parentPid, port);
            // Subscribed after Start; anything raised before this line reaches no handler.
            _server.OnOutput += (msg) =>
            {
                Console.WriteLine($"[LOG] {msg}");
                OnLog?.Invoke(msg);
            };
            // Error-stream lines are sorted by prefix: "INFO: ready" goes to OnLog, "WARNING: x"
            // to OnWarning, anything else, including lowercase "info:", to OnError.
            _server.OnError += (msg) =>
            {
                if (msg.StartsWith("INFO:"))
                {
                    Console.WriteLine($"[LOG] {msg}");
                    OnLog?.Invoke(msg);
                }
                else if (msg.StartsWith("WARNING:"))
                {
                    Console.WriteLine($"[WARNING] {msg}");
                    OnWarning?.Invoke(msg);
                }
                else
                {
                    Console.WriteLine($"[ERRO] {msg}");
                    OnError?.Invoke(msg);
                }
            };

            // Must use the same port the server was started on.
            _client = new GalvoApiClient(port);
            _client.OnRequestSent += (msg) => OnRequestSent?.Invoke(msg);
            _client.OnResponseReceived += (msg) => OnResponseReceived?.Invoke(msg);

            // Replaces the previous queue object; its state comes back only through
            // LoadHistoryJson below.
            _queueService = new();

            LoadHistoryJson();

            // Last step, so the watchdog cannot fire before the server, client and queue exist.
            StartMonitoring();
        }

        /// <summary>
        /// Asks the OS for a free TCP port on the loopback interface.
        /// The listener is stopped before returning so the port is immediately
        /// available for the backend process to bind.
        /// </summary>
        private static int FindAvailableLoopbackPort()
        {
            // Port 0 lets the OS pick a free port; the listener exists only to learn which.
            var tcp = new TcpListener(IPAddress.Loopback, 0);
            tcp.Start();
            try
            {
                return ((IPEndPoint)tcp.LocalEndpoint).Port;
            }
            finally
            {
                tcp.Stop();
            }
        }

        /// <summary>
        /// Throws if Initialize never ran, because ShutdownProtocol dereferences _server.
        /// </summary>
        public void Restart()
        {
            // Kill the backend process
            ShutdownProtocol();
            StartUp();
        }

        /// <summary>
        /// Runs on a thread-pool thread every 3 s; when the check fails, a full StartUp follows,
        /// giving a new port and a new client.
        /// </summary>
        private void OnProcessCheck(object? sender, ElapsedEventArgs e)
        {
            if (!IsProcessRunning())
            {
                StartUp();
            }
        }

        private void StartMonitoring()
        {
            StopMonitoring();

            _monitorTimer = new Timer(3000);          // every 3 seconds
            _monitorTimer.Elapsed += OnProcessCheck;
            _monitorTimer.AutoReset = true;
            _monitorTimer.Start();
        }

        private void StopMonitoring()
        {
            if (_monitorTimer != null)
            {
                _monitorTimer.Stop();
                _monitorTimer.Elapsed -= OnProcessCheck;
                _monitorTimer.Dispose();
                _monitorTimer = null;
            }
        }

        /// <summary>
        /// Static call, so it does not consult the current _server instance.
        /// </summary>
        private bool IsProcessRunning()
        {
            return GalvoApiServer.IsProcessRunning();
        }

        /// <summary>
        /// Generic wrapper to execute an API call and automatically route 
        /// exceptions to the appropriate GUI events.
        /// </summary>
        private async Task<T?> Execute<T>(Func<Task<T>> apiCall)
        {
            // Both catch blocks rethrow after raising their event, so callers still see the
            // exception with its original stack.
            try
            {
                return await apiCall();
            }
            catch (ApiException apiEx)
            {
                OnApiException?.Invoke(apiEx);
                throw;
            }
            catch (Exception ex)
            {
                OnExecuteException?.Invoke(ex);
                throw;
            }
        }

        /// <summary>
        /// Polls the welcome endpoint until the GalvoControllerAPI subprocess is accepting
        /// connections, or until <paramref name="timeoutSeconds"/> have elapsed.
        /// </summary>
        public async Task WaitForReadyAsync(int timeoutSeconds = 30)
        {
            // UTC deadline, unaffected by local clock changes. With timeoutSeconds <= 0 the loop
            // never runs and TimeoutException is thrown at once.
            var deadline = DateTime.UtcNow.AddSeconds(timeoutSeconds);
            while (DateTime.UtcNow < deadline)
            {
                try
                {
                    await _client!.GetWelcomeMsgAsync();
                    return;
                }
                catch (HttpRequestException)
                {
                    // A slow attempt can overrun the deadline by one request plus this 500 ms.
                    await Task.Delay(500);
                }
                catch (ApiException)
                {
                    return; // any well-formed HTTP response means the server is up
                }
            }

            throw new TimeoutException(
                $"GalvoControllerAPI did not become ready within {timeoutSeconds} seconds.");
        }

        public Task GetWelcome() => Execute(() => Instance._client!.GetWelcomeMsgAsync());
        public Task GetVersion() => Execute(() => Instance._client!.GetVersionAsync());
        public Task ShutdownServer()
        {
            // Cleared first so a later Initialize can restart even if the call below throws.
            _isInitialized = false;
            ShutdownProtocol();      // stops the backend first
            return Execute(() => Instance._client!.ShutdownServerAsync());
        }
        public Task SetParentProcessPID(int pid) => Execute(() => Instance._client!.SetParentProcessPIDAsync(pid));

        private void ShutdownProtocol()
        {
            _server!.Stop();
            StopMonitoring();
            // History is written on every Restart and ShutdownServer.
            SaveHistoryJson();
        }

        public Task<string?> GetDoorState() => Execute(() => Instance._client!.GetDoorStateAsync());
        public Task<MachineStatus?> GetMachineStatus() => Execute(() => Instance._client!.GetMachineStatusAsync());

        public Task GetGCodeFilePath() => Execute(() => Instance._client!.GetGCodeFilePathAsync());
        public Task<string?> GetSettingsPath() => Execute(() => Instance._client!.GetSettingsFilePathAsync());
        public Task SetSettingsPath(string filePath) => Execute(() => Instance._client!.SetSettingsFilePathAsync(filePath));
        public Task<string?> GetCorrectionFilePath() => Execute(() => Instance._client!.GetCorrectionFilePathAsync());
        public Task SetCorrectionFilePath(string filePath) => Execute(() => Instance._client!.SetCorrectionFilePathAsync(filePath));
        public Task<MachineParameters?> GetParameters() => Execute(() => Instance._client!.GetParametersAsync());
        public Task SetParameters(MachineParameters parameters) => Execute(() => Instance._client!.SetParametersAsync(parameters));
        public Task SetSvgPathLegacy(string filePath) => Execute(() => Instance._client!.GenerateGCodeFromSvgAsync(filePath));
        /// <summary>
        /// Unlike SetSvgPathLegacy, sends a request object with these fixed values.
        /// </summary>
        public Task SetSvgPath(string filePath)
        {
            var request = new SvgConvertRequest()
            {
                FilePath = filePath,
                TransformOrigin = true,
                CanvasHeight = 0,
            };
            return Execute(() => Instance._client!.GenerateGCodeFromSvgAsync(request));
        }
        public Task SetGCodePath(string filePath) => Execute(() => Instance._client!.SetGCodeFilePathAsync(filePath));

        // GPIO
        public Task ExecuteLight() => Execute(() => Instance._client!.StartLightAsync());
        public Task ExecuteMark() => Execute(() => Instance._client!.StartMarkAsync());
        public Task StopExecution() => Execute(() => Instance._client!.StopAsync());

        public Task GetGPIO() => Execute(() => Instance._client!.GetGPIOAsync());
        public Task ToggleLightPin() => Execute(() => Instance._client!.ToggleLightPinAsync());

        // Conveyor
        public Task StartConveyor() => Execute(() => Instance._client!.StartConveyorAsync());
        public Task StopConveyor() => Execute(() => Instance._client!.StopConveyorAsync());
        public Task<ConveyorStatusResponse?> GetConveyorStatusAsync() => Execute(() => Instance._client!.GetConveyorStatusAsync());

        // Motor — manual up/down step jog
        public Task MotorRiseStep() => Execute(() => Instance._client!.MotorRiseAsync());
        public Task MotorDownStep() => Execute(() => Instance._client!.MotorDownAsync());

        // Z axis
        /// <summary>
        /// Moves the Z axis up or down by the given distance in mm.
        /// </summary>
        public Task<ZMoveResponse?> MoveZ(string direction, double distanceMm)
            => Execute(() => Instance._client!.MoveZAsync(direction, distanceMm));

        /// <summary>Runs the Z-axis homing procedure.</summary>
        public Task HomeZ() => Execute(() => Instance._client!.HomeZAsync());

        /// <summary>Sets the current Z position as the focus reference point.</summary>
        public Task SetFocusCurrent() => Execute(() => Instance._client!.SetFocusCurrentAsync());

        /// <summary>Moves Z so material thickness is compensated from set focus.</summary>
        public Task AutoFocusZ(double thicknessMm) => Execute(() => Instance._client!.AutoFocusZAsync(thicknessMm));

        /// <summary>
        /// Returns the Z-controller connection state and current position.
        /// </summary>
        public Task<ZStatusResponse?> GetZStatus() => Execute(() => Instance._client!.GetZStatusAsync());

        /// <summary>Sets the Bluetooth device name used for the Z controller.</summary>
        public Task SetZBluetoothName(string name) => Execute(() => Instance._client!.SetZBluetoothNameAsync(name));

        /// <summary>Sets the lens focal length (mm).</summary>
        public Task SetZLens(int lens) => Execute(() => Instance._client!.SetZLensAsync(lens));

        /// <summary>Locks or unlocks the Z motor brake.</summary>
        public Task SetZMotorLock(bool locked) => Execute((() => Instance._client!.SetZMotorLockAsync(locked)));

        /// <summary>Enables or disables automatic Z homing.</summary>
        public Task SetZAutoHoming(bool enabled) => Execute((() => Instance._client!.SetZAutoHomingAsync(enabled)));

        // Movement
        public Task JumpToPosition(double x, double y)
            => Execute(() => Instance._client!.JumpToPositionAsync(x, y));
        public Task MotorSetStep(float stepMm)
            => Execute(() => Instance._client!.SetMotorStepAsync(stepMm));
        public Task SetMotorSpeed(int speedHz)
            => Execute(() => Instance._client!.SetMotorSpeedAsync(speedHz));

        // GCode
        /// <param name="filePath">The file path for to the SVG file.</param>
        /// <returns>Will return gcode string</returns>
        public Task GenerateGCodeFromSvg(string filePath) => Execute(
            () => Instance._client!.GenerateGCodeFromSvgAsync(filePath));
        /// <param name="request">Specify the SvgConvert request parameters.</param>
        /// <returns>Will return gcode string</returns>
        public Task GenerateGCodeFromSvg(SvgConvertRequest request) => Execute(
            () => Instance._client!.GenerateGCodeFromSvgAsync(request));
        /// <param name="textParameters">Specify the Generate Text parameters.</param>
        /// <returns>Will return gcode string</returns>
        public Task GenerateGCodeFromText(TextParameters textParameters) => Execute(
            () => Instance._client!.GenerateGCodeFromTextAsync(textParameters));

        public async Task<EspBluetoothStatus> ConnectEspBluetooth(EspBluetoothConnectRequest? request = null)
        {
            // Only a non-null request updates the remembered address and name; AutoConnect stays
            // as it was. Null fields are stored as empty strings.
            if (request != null)
            {
                _espBluetoothOptions.Address = request.Address ?? string.Empty;
                _espBluetoothOptions.Name = request.Name ?? string.Empty;
            }

            var connectRequest = request ?? new EspBluetoothConnectRequest();
            return await Execute(() => Instance._client!.ConnectEspBluetoothAsync(connectRequest));
        }

        public async Task<EspBluetoothSettings> SetEspBluetoothSettings(EspBluetoothOptions options)
        {
            // Stores the caller's object itself, so later changes to it also alter what StartUp
            // reapplies. A null argument resets to defaults.
            _espBluetoothOptions = options ?? new EspBluetoothOptions();
            EspBluetoothSettings request = new()
            {
                AutoConnect = _espBluetoothOptions.AutoConnect,
                Address = _espBluetoothOptions.Address ?? string.Empty,
                Name = _espBluetoothOptions.Name ?? string.Empty
            };
            return await Execute(() => Instance._client!.SetEspBluetoothSettingsAsync(request));
        }

        public async Task<List<EspBluetoothDevice>> GetEspBluetoothScan()
        {
            return await Execute(() => Instance._client!.GetEspBluetoothScanAsync());
        }

        public async Task<EspBluetoothStatus> GetEspBluetoothStatus()
        {
            return await Execute(() => Instance._client!.GetEspBluetoothStatusAsync());
        }

        public async Task<EspBluetoothStatus> DisconnectEspBluetooth()
        {
            return await Execute(() => Instance._client!.DisconnectEspBluetoothAsync());
        }

        /// <summary>
        /// Pushes a firmware .bin file to the ESP32 over Bluetooth OTA.
        /// </summary>
        public async Task<FirmwareOtaResult> UpdateEspFirmwareOverBluetooth(string filePath, int chunkSize = 244)
        {
            // A null path is sent as an empty string.
            var request = new FirmwareOtaRequest { FilePath = filePath ?? string.Empty, ChunkSize = chunkSize };
            return await Execute(() => Instance._client!.UpdateEspFirmwareOverBluetoothAsync(request));
        }

        /// <summary>Gets the current OTA progress from the backend.</summary>
        public async Task<FirmwareOtaStatus> GetFirmwareOtaStatus()
        {
            return await Execute(() => Instance._client!.GetFirmwareOtaStatusAsync());
        }

        public async Task<VirtualPrinterStatus> GetVirtualPrinterStatus()
        {
            return await Execute(() => Instance._client!.GetVirtualPrinterStatusAsync());
        }

        public async Task<string> InstallVirtualPrinter()
        {
            return await Execute(() => Instance._client!.InstallVirtualPrinterAsync());
        }

        public void KillProcesses()
        {
            // Unlike ShutdownProtocol, leaves the monitor timer running, so the 3 s check may
            // start the backend again.
            Instance._server!.StopAll();
            SaveHistoryJson();
        }

        public void SaveHistoryJson()
        {
            OnLog?.Invoke("Saving marking queue history...");
            // Failures, including the NullReferenceException before Initialize, are reported
            // through OnError and never thrown.
            try
            {
                _queueService!.SaveHistoryJson();
            }
            catch (Exception ex)
            {
                OnError?.Invoke($"Error saving marking queue history: {ex}");
            }
        }

        public void LoadHistoryJson()
        {
            OnLog?.Invoke("Loading marking queue history...");
            try
            {
                _queueService!.LoadHistoryJson();
            }
            catch (Exception ex)
            {
                OnError?.Invoke($"Error loading marking queue history: {ex}");
            }
        }

        public void AddFileToMarkQueue(string filePath, string dataPath = "", MachineParameters? machineParameters = null)
        {
            _queueService!.AddFileToMark(filePath, dataPath, machineParameters);
        }

        public void RemoveFileFromMarkQueue(Guid id)
        {
            _queueService!.Remove(id);
        }

        public void ClearFilesToMarkQueue()
        {
            _queueService!.ClearFilesToMark();
        }

        public void ClearMarkedFilesQueue()
        {
            _queueService!.ClearMarkedFiles();
        }

        public IEnumerable<IMarkingJob> ListFilesToMark()
        {
            return _queueService!.ListFilesToMark();
        }

        public IEnumerable<IMarkingJob> ListMarkedFiles()
        {
            return _queueService!.ListMarkedFiles();
        }

        public bool IsFilesToMarkQueueFull()
        {
            return _queueService!.IsFilesToMarkQueueFull();
        }

        public bool IsFilesToMarkQueueEmpty()
        {
            return _queueService!.IsFilesToMarkQueueEmpty();
        }

        public int QueueLimit()
        {
            return _queueService!.QueueLimit();
        }

        /// <summary>
        /// Runs at most one job and returns "OK" even when the queue had nothing to run.
        /// </summary>
        public Task<string?> MarkNext()
        {
            // Nested Execute calls mean an exception from RunNextMarkingJob raises OnApiException
            // or OnExecuteException twice, inner then outer.
            return Execute(async () =>
            {
                await RunNextMarkingJob();
                return "OK";
            });
        }

        /// <summary>
        /// Runs queued marking jobs one after another until no further job is run.
        /// </summary>
        public Task<string?> MarkQueue()
        {
            return Execute(async () =>
            {
                // Stops when the queue service reports that no job was run.
                while (await RunNextMarkingJob())
                {
                }

                return "OK";
            });
        }

        private async Task<bool> RunNextMarkingJob()
        {
            // The queue service receives this service to drive the machine for the job.
            if (await Execute(() => _queueService!.MarkNext(this)))
            {
                OnLog?.Invoke("Job executed successfully.");
                // Polls every 300 ms with no upper bound: it waits as long as the backend reports
                // Busy. A null status throws NullReferenceException.
                while (true)
                {
                    var machineStatus = await GetMachineStatus();
                    if (machineStatus.Status != MachineStatus.MachineStatusEnum.Busy) break;
                    await Task.Delay(300);
                }
                return true;
            }
            return false;
        }
    }
}
