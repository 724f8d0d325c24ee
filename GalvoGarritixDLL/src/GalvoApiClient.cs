/*
 * Wraps each backend endpoint as one async method over a single HttpClient bound to the loopback
 * port given at construction. Every call goes through SendAsync, which serializes any body to
 * JSON, traces the request and the raw answer to the two events, and turns a non-success status
 * into ApiException. Otherwise it deserializes the body into the expected type. Methods that
 * return string also decode their body as JSON, so a text answer is expected as a JSON string.
 */
using GalvoGarritixDLL.Models;
using GalvoGarritixDLL.Utils;
using GalvoGarritixDLL.VirtualPrinter;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace GalvoGarritixDLL
{
    /// <summary>
    /// HTTP client of the GalvoControllerAPI process listening on 127.0.0.1:port. Bodies are JSON
    /// (Newtonsoft, as the models are annotated). A non-success answer throws ApiException; an
    /// unreachable server throws HttpRequestException.
    /// </summary>
    public class GalvoApiClient
    {
        /// <summary>
        /// The base address ends with a slash and the paths below have none, so each path is
        /// appended to the address rather than replacing its last segment.
        /// </summary>
        private readonly HttpClient _http;

        /// <summary>
        /// Gets one trace line per call before sending, for example "POST /jump {"x":1.5,"y":2.0}"
        /// for JumpToPositionAsync(1.5, 2).
        /// </summary>
        public event Action<string>? OnRequestSent;
        /// <summary>
        /// Gets the status code, path and raw body, for example "200 /version ...", for error
        /// answers as well as successful ones.
        /// </summary>
        public event Action<string>? OnResponseReceived;

        public GalvoApiClient(int port)
        {
            // A port outside 0 to 65535 makes the Uri constructor throw here, before any request
            // is made.
            _http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}/") };
        }

        private async Task<T> SendAsync<T>(HttpMethod method, string path, object? body = null)
        {
            using var request = new HttpRequestMessage(method, path);
            // A call without a body gets an empty json string and no content at all, so a bare
            // POST carries no body rather than an empty JSON object.
            var json = body == null ? string.Empty : JsonConvert.SerializeObject(body);
            if (body != null)
                request.Content = new StringContent(json, Encoding.UTF8, "application/json");

            // TrimEnd drops the trailing space when json is empty, so a bodiless GET of "version"
            // traces as "GET /version".
            OnRequestSent?.Invoke($"{method} /{path} {json}".TrimEnd());
            // A refused or dropped connection throws HttpRequestException here, before
            // OnResponseReceived fires. HttpClient's default timeout of 100 seconds ends in
            // TaskCanceledException.
            using var response = await _http.SendAsync(request);
            var text = await response.Content.ReadAsStringAsync();
            OnResponseReceived?.Invoke($"{(int)response.StatusCode} /{path} {text}".TrimEnd());

            // The backend answers errors as {"detail": {"message": ..., "code": ...}}; a body
            // without that shape is kept whole as the message.
            if (!response.IsSuccessStatusCode)
                throw new ApiException(Helpers.TryGetDetail(text)?.Message ?? text, (int)response.StatusCode);

            // A literal null body still deserializes to null despite the null-forgiving operator,
            // so callers of the typed methods can receive null.
            return JsonConvert.DeserializeObject<T>(text)!;
        }

        private Task<T> GetAsync<T>(string path) => SendAsync<T>(HttpMethod.Get, path);
        private Task<T> PostAsync<T>(string path, object? body = null) => SendAsync<T>(HttpMethod.Post, path, body);
        /// <summary>
        /// The untyped overload is the one chosen whenever no type argument is written, and it
        /// reads the answer as a JSON string.
        /// </summary>
        private Task<string> PostAsync(string path, object? body = null) => PostAsync<string>(path, body);

        // Server
        public Task<string> GetWelcomeMsgAsync() => GetAsync<string>("");
        public Task<string> GetVersionAsync() => GetAsync<string>("version");
        /// <summary>
        /// Anonymous members keep their names as written, so SetParentProcessPIDAsync(1234) sends
        /// {"pid":1234}.
        /// </summary>
        public Task<string> SetParentProcessPIDAsync(int pid) => PostAsync("parent_pid", new { pid });

        /// <summary>
        /// The goal is a stopped server, so one that no longer answers counts as done.
        /// </summary>
        public async Task<string> ShutdownServerAsync()
        {
            // Only a transport failure is turned into this message. A server that answers with an
            // error status still throws ApiException from SendAsync.
            try
            {
                return await PostAsync("shutdown");
            }
            catch (HttpRequestException)
            {
                return "Server is not running.";
            }
        }

        // Status and files
        public Task<string> GetDoorStateAsync() => GetAsync<string>("door_state");
        public Task<MachineStatus> GetMachineStatusAsync() => GetAsync<MachineStatus>("machine_status");
        public Task<string> GetGCodeFilePathAsync() => GetAsync<string>("gcode_file_path");
        /// <summary>
        /// The key goes out exactly as "filePath". The motor and Z methods below rename their keys
        /// to snake_case, such as step_mm, explicitly.
        /// </summary>
        public Task<string> SetGCodeFilePathAsync(string filePath) => PostAsync("gcode_file_path", new { filePath });
        public Task<string> GetSettingsFilePathAsync() => GetAsync<string>("settings_file_path");
        public Task<string> SetSettingsFilePathAsync(string filePath) => PostAsync("settings_file_path", new { filePath });
        public Task<string> GetCorrectionFilePathAsync() => GetAsync<string>("correction_file_path");
        public Task<string> SetCorrectionFilePathAsync(string filePath) => PostAsync("correction_file_path", new { filePath });
        public Task<MachineParameters> GetParametersAsync() => GetAsync<MachineParameters>("parameters");
        /// <summary>
        /// The parameters object is serialized as it is, under whatever Newtonsoft attributes its
        /// class carries.
        /// </summary>
        public Task<string> SetParametersAsync(MachineParameters parameters) => PostAsync("parameters", parameters);

        // G-code generation: each returns the G-code text
        public Task<string> GenerateGCodeFromSvgAsync(string filePath) => PostAsync("svg_file_path", new { filePath });
        /// <summary>
        /// This overload posts to svg2gcode, a different endpoint from the path-only overload,
        /// which posts to svg_file_path.
        /// </summary>
        public Task<string> GenerateGCodeFromSvgAsync(SvgConvertRequest request) => PostAsync("svg2gcode", request);
        public Task<string> GenerateGCodeFromTextAsync(TextParameters textParameters) => PostAsync("text2gcode", textParameters);

        // Execution and GPIO
        public Task<string> StartLightAsync() => PostAsync("light");
        public Task<string> StartMarkAsync() => PostAsync("mark");
        public Task<string> StopAsync() => PostAsync("stop");
        public Task<GPIO> GetGPIOAsync() => GetAsync<GPIO>("gpio");
        public Task<string> ToggleLightPinAsync() => PostAsync("gpio/toggle_light");
        /// <summary>
        /// Doubles keep a decimal point in JSON, so (10, -5.5) is sent as {"x":10.0,"y":-5.5}.
        /// </summary>
        public Task<string> JumpToPositionAsync(double x, double y) => PostAsync("jump", new { x, y });

        // Conveyor and step motor
        public Task<string> StartConveyorAsync() => PostAsync("conveyor/start");
        public Task<string> StopConveyorAsync() => PostAsync("conveyor/stop");
        public Task<ConveyorStatusResponse> GetConveyorStatusAsync() => GetAsync<ConveyorStatusResponse>("conveyor/status");
        public Task<string> MotorRiseAsync() => PostAsync("motor/rise");
        public Task<string> MotorDownAsync() => PostAsync("motor/down");
        /// <summary>
        /// SetMotorStepAsync(0.5f) sends {"step_mm":0.5}, and SetMotorSpeedAsync(200) sends
        /// {"speed_hz":200}.
        /// </summary>
        public Task<string> SetMotorStepAsync(float stepMm) => PostAsync("motor/step", new { step_mm = stepMm });
        public Task<string> SetMotorSpeedAsync(int speedHz) => PostAsync("motor/speed", new { speed_hz = speedHz });

        // Z axis
        public Task<ZMoveResponse> MoveZAsync(string direction, double distanceMm) =>
            PostAsync<ZMoveResponse>("z/move", new { direction, distance_mm = distanceMm });
        public Task<string> HomeZAsync() => PostAsync("z/home");
        public Task<string> SetFocusCurrentAsync() => PostAsync("z/focus");
        /// <summary>
        /// AutoFocusZAsync(3) sends {"thickness_mm":3.0}.
        /// </summary>
        public Task<string> AutoFocusZAsync(double thicknessMm) => PostAsync("z/autofocus", new { thickness_mm = thicknessMm });
        public Task<ZStatusResponse> GetZStatusAsync() => GetAsync<ZStatusResponse>("z/status");
        public Task<string> SetZBluetoothNameAsync(string name) => PostAsync("z/bluetooth_name", new { name });
        public Task<string> SetZLensAsync(int lens) => PostAsync("z/lens", new { lens });
        /// <summary>
        /// The flag is sent as a JSON boolean, for example {"locked":true}.
        /// </summary>
        public Task<string> SetZMotorLockAsync(bool locked) => PostAsync("z/motor_lock", new { locked });
        public Task<string> SetZAutoHomingAsync(bool enabled) => PostAsync("z/auto_homing", new { enabled });

        // ESP32 over Bluetooth
        public Task<EspBluetoothStatus> ConnectEspBluetoothAsync(EspBluetoothConnectRequest request) =>
            PostAsync<EspBluetoothStatus>("esp/bluetooth/connect", request);
        /// <summary>
        /// Uses the typed PostAsync with no body, so the POST has no content and its answer is read
        /// as the connection status.
        /// </summary>
        public Task<EspBluetoothStatus> DisconnectEspBluetoothAsync() => PostAsync<EspBluetoothStatus>("esp/bluetooth/disconnect");
        public Task<EspBluetoothStatus> GetEspBluetoothStatusAsync() => GetAsync<EspBluetoothStatus>("esp/bluetooth/status");
        public Task<EspBluetoothSettings> SetEspBluetoothSettingsAsync(EspBluetoothSettings settings) =>
            PostAsync<EspBluetoothSettings>("esp/bluetooth/settings", settings);
        /// <summary>
        /// Returns only the Devices list of the scan answer and drops any other fields.
        /// </summary>
        public async Task<List<EspBluetoothDevice>> GetEspBluetoothScanAsync() =>
            (await GetAsync<EspBluetoothScanResponse>("esp/bluetooth/scan")).Devices;
        public Task<FirmwareOtaResult> UpdateEspFirmwareOverBluetoothAsync(FirmwareOtaRequest request) =>
            PostAsync<FirmwareOtaResult>("esp/firmware/ota", request);
        public Task<FirmwareOtaStatus> GetFirmwareOtaStatusAsync() => GetAsync<FirmwareOtaStatus>("esp/firmware/ota/status");

        // Virtual printer
        public Task<VirtualPrinterStatus> GetVirtualPrinterStatusAsync() => GetAsync<VirtualPrinterStatus>("virtual_printer/status");
        /// <summary>
        /// This only asks the backend to install; the printer's resulting state is read separately
        /// with GetVirtualPrinterStatusAsync.
        /// </summary>
        public Task<string> InstallVirtualPrinterAsync() => PostAsync("virtual_printer/install");
    }
}
