// Stand-in for GalvoControllerAPI, the backend process that commands the galvo laser. The Galvo
// library (GalvoApiServer) starts it from the app's folder as
//   GalvoControllerAPI --port <port> --parent-pid <pid> --esp-auto-connect <bool> --esp-address <a> --esp-name <n>
// and GalvoApiClient calls it over HTTP. It listens on 127.0.0.1:<port> only, keeps what it is given
// (parameters, file paths, Z axis, conveyor, ESP32 Bluetooth settings) and reports it back. It drives
// no device: a mark reports Busy for a moment and is logged as "INFO: marked <file>" on standard
// error, a light run is Busy until stopped. It exits on POST /shutdown or when the parent process ends.
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

var options = new Dictionary<string, string>();
for (var i = 0; i + 1 < args.Length; i += 2)
    options[args[i].TrimStart('-')] = args[i + 1];

var port = int.Parse(options["port"]);
var parentPid = options.TryGetValue("parent-pid", out var pidText) ? int.Parse(pidText) : 0;
var markDuration = TimeSpan.FromMilliseconds(400);
var gate = new object();

// Every section of the library's MachineParameters, with a backend's defaults, from the start.
var parameters = JsonNode.Parse("""
    {
      "controller": {"power": 50, "mark_speed": 1000, "light_speed": 3000, "delay_laser_on": 100, "delay_laser_off": 100,
                     "delay_polygon": 10, "delay_end": 300, "frequency": 30, "q_pulse_us": 2},
      "general": {"use_contour": false, "convert_to_galvo_area": true, "area_size_mm": 200, "correction_x": 1, "correction_y": 1,
                  "mark_offset_x": 0, "mark_offset_y": 0, "light_offset_x": 0, "light_offset_y": 0, "invert_xy": false,
                  "flip_x": false, "flip_y": false, "execute_pin": 0, "comand_pin": 1, "draw_bbox": false},
      "hatching": {"use_hatching": false, "hatching_type": 0, "line_spacing": 0.05},
      "svg2gcode": {"arc_tolerance": 0.01}
    }
    """)!.AsObject();
string settingsPath = "", correctionPath = "", gcodePath = "", markFile = "";
var busyUntil = DateTime.MinValue;
bool lightOn = false, lightPin = false, conveyorRunning = false;
double motorStepMm = 1, zPosition = 0, zFocus = 0;
int motorSpeedHz = 0, zLens = 0;
bool zMotorLocked = false, zAutoHoming = false;
var zName = "";
var espAutoConnect = options.TryGetValue("esp-auto-connect", out var auto) && bool.TryParse(auto, out var autoValue) && autoValue;
var espAddress = options.GetValueOrDefault("esp-address", "");
var espName = options.GetValueOrDefault("esp-name", "");
bool espConnected = false;
string espDeviceAddress = "", espDeviceName = "";
var otaStatus = new JsonObject { ["bytes_sent"] = 0, ["total_bytes"] = 0, ["percent"] = 0.0, ["elapsed_seconds"] = 0.0, ["stage"] = "idle", ["error"] = "" };
var printerInstalled = false;

var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Log($"GalvoControllerAPI stand-in listening on http://127.0.0.1:{port}");
_ = Task.Run(WatchParentAsync);

while (true)
    Respond(await listener.GetContextAsync());

void Respond(HttpListenerContext context)
{
    var route = $"{context.Request.HttpMethod} {context.Request.Url!.AbsolutePath}";
    int status = 200;
    object? result;
    try
    {
        var text = new StreamReader(context.Request.InputStream).ReadToEnd();
        var body = string.IsNullOrWhiteSpace(text) ? new JsonObject() : JsonNode.Parse(text)!.AsObject();
        lock (gate)
            result = Handle(route, body);
    }
    catch (ApiError e)
    {
        status = e.Status;
        result = new { detail = new { message = e.Message, code = e.Code } };
    }
    catch (Exception e)
    {
        status = 422;
        result = new { detail = new { message = e.Message, code = "invalid_request" } };
    }

    try
    {
        var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(result));
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json";
        context.Response.ContentLength64 = bytes.Length;
        context.Response.OutputStream.Write(bytes);
        context.Response.Close();
    }
    catch (Exception e) when (e is ObjectDisposedException or HttpListenerException or IOException)
    {
        // The request was already answered by the listener or the client went away.
    }

    if (route == "POST /shutdown")
    {
        Log("shutdown requested");
        Environment.Exit(0);
    }
}

object? Handle(string route, JsonObject body)
{
    switch (route)
    {
        case "GET /": return "Welcome to GalvoControllerAPI (stand-in)";
        case "GET /version": return "0.0.0-standin";
        case "POST /shutdown": return "Shutting down.";
        case "POST /parent_pid": parentPid = body["pid"]!.GetValue<int>(); return "OK";
        case "GET /door_state": return "closed";
        case "GET /machine_status":
            return new { status = lightOn || DateTime.UtcNow < busyUntil ? "Connected - Busy" : "Connected - Idle" };

        case "GET /settings_file_path": return settingsPath;
        case "POST /settings_file_path": settingsPath = RequirePath(body, "Settings"); return "OK";
        case "GET /correction_file_path": return correctionPath;
        case "POST /correction_file_path": correctionPath = RequirePath(body, "Correction"); return "OK";
        case "GET /gcode_file_path": return gcodePath;
        case "POST /gcode_file_path": markFile = gcodePath = RequirePath(body, "GCode"); return "OK";
        case "GET /parameters": return parameters;
        case "POST /parameters": Merge(parameters, body); return "OK";

        case "POST /svg_file_path":
        case "POST /svg2gcode":
            markFile = RequirePath(body, "SVG");
            return $"; G-code of {markFile} (stand-in)\nG0 X0 Y0\n";
        case "POST /text2gcode": return $"; text \"{Text(body, "text")}\" (stand-in)\nG0 X0 Y0\n";

        case "POST /mark":
            RequireMarkFile();
            busyUntil = DateTime.UtcNow + markDuration;
            Log($"marked {markFile}");
            return "Marking started.";
        case "POST /light": RequireMarkFile(); lightOn = true; return "Light started.";
        case "POST /stop": lightOn = false; busyUntil = DateTime.MinValue; return "Stopped.";
        case "GET /gpio":
            var gpio = new JsonObject();
            for (var pin = 0; pin < 16; pin++)
                gpio[$"pin{pin}"] = pin == 0 && lightPin;
            return gpio;
        case "POST /gpio/toggle_light": lightPin = !lightPin; return "OK";
        case "POST /jump": Log($"jump to {Number(body, "x")}, {Number(body, "y")}"); return "OK";

        case "POST /conveyor/start": conveyorRunning = true; return "OK";
        case "POST /conveyor/stop": conveyorRunning = false; return "OK";
        case "GET /conveyor/status":
            return new { communication_ok_ble = true, control_ok = true, running = conveyorRunning, transport = "ble", message = $"speed {motorSpeedHz} Hz" };
        case "POST /motor/rise": zPosition += motorStepMm; return "OK";
        case "POST /motor/down": zPosition -= motorStepMm; return "OK";
        case "POST /motor/step": motorStepMm = Number(body, "step_mm"); return "OK";
        case "POST /motor/speed": motorSpeedHz = body["speed_hz"]!.GetValue<int>(); return "OK";

        case "POST /z/move":
            zPosition += Text(body, "direction") == "up" ? Number(body, "distance_mm") : -Number(body, "distance_mm");
            return new { position_mm = zPosition, warning = (string?)null };
        case "POST /z/home": zPosition = 0; return "OK";
        case "POST /z/focus": zFocus = zPosition; return "OK";
        case "POST /z/autofocus": zPosition = zFocus + Number(body, "thickness_mm"); return "OK";
        case "POST /z/bluetooth_name": zName = Text(body, "name"); return "OK";
        case "POST /z/lens": zLens = body["lens"]!.GetValue<int>(); return "OK";
        case "POST /z/motor_lock": zMotorLocked = body["locked"]!.GetValue<bool>(); return "OK";
        case "POST /z/auto_homing": zAutoHoming = body["enabled"]!.GetValue<bool>(); return "OK";
        case "GET /z/status":
            var values = new Dictionary<string, string>
            {
                ["POS"] = zPosition.ToString(CultureInfo.InvariantCulture), ["EL"] = zLens.ToString(),
                ["HA"] = zAutoHoming ? "1" : "0", ["TM"] = zMotorLocked ? "1" : "0", ["BN"] = zName, ["VER"] = "0.0.0-standin",
            };
            return new { raw = values.Select(v => $"{v.Key}={v.Value}"), values, status = "connected", device_name = zName, device_address = "" };

        case "POST /esp/bluetooth/settings":
            espAutoConnect = body["auto_connect"]?.GetValue<bool>() ?? false;
            espAddress = Text(body, "address");
            espName = Text(body, "name");
            return new { auto_connect = espAutoConnect, address = espAddress, name = espName };
        case "POST /esp/bluetooth/connect":
            espConnected = true;
            espDeviceAddress = Text(body, "address") is { Length: > 0 } address ? address : espAddress;
            espDeviceName = Text(body, "name") is { Length: > 0 } name ? name : espName;
            return EspStatus();
        case "POST /esp/bluetooth/disconnect": espConnected = false; return EspStatus();
        case "GET /esp/bluetooth/status": return EspStatus();
        // The machine's ESP32 (the Z axis module) advertises under its Bluetooth name.
        case "GET /esp/bluetooth/scan": return new { devices = new[] { new { name = zName is { Length: > 0 } ? zName : "Due Pulsa", address = "02:00:00:00:00:01" } } };
        case "POST /esp/firmware/ota":
            var firmware = Text(body, "filePath");
            if (!espConnected)
                throw new ApiError(409, "ESP32 not connected.", "esp_not_connected");
            if (!File.Exists(firmware))
                throw new ApiError(400, "Firmware file not found.", "firmware_not_found");
            var size = new FileInfo(firmware).Length;
            var chunk = body["chunk_size"]?.GetValue<int>() ?? 244;
            otaStatus = new JsonObject { ["bytes_sent"] = size, ["total_bytes"] = size, ["percent"] = 100.0, ["elapsed_seconds"] = 0.0, ["stage"] = "done", ["error"] = "" };
            Log($"firmware {firmware} sent ({size} bytes)");
            espConnected = false; // the ESP32 restarts into the new firmware
            return new { firmware_size = size, chunk_size = chunk, chunks_sent = (size + chunk - 1) / chunk, elapsed_seconds = 0.0, crc32 = "" };
        case "GET /esp/firmware/ota/status": return otaStatus;

        case "GET /virtual_printer/status":
            return new { is_installed = printerInstalled, printer_name = "GalvoGarritix", status = printerInstalled ? "online" : "offline" };
        case "POST /virtual_printer/install": printerInstalled = true; return "Virtual printer installed.";
    }
    throw new ApiError(404, "Not Found", "not_found");
}

object EspStatus() => new
{
    auto_connect = espAutoConnect, desired_connection = espConnected, connected = espConnected, last_handoff_detected = false,
    state = espConnected ? "connected" : "disconnected", device_address = espConnected ? espDeviceAddress : "",
    device_name = espConnected ? espDeviceName : "", saved_address = espAddress, saved_name = espName, last_error = "",
};

string RequirePath(JsonObject body, string kind) =>
    Text(body, "filePath") is { Length: > 0 } path ? path : throw new ApiError(400, $"{kind} file path not provided.", "path_not_provided");

void RequireMarkFile()
{
    if (markFile == "")
        throw new ApiError(400, "GCode file path not set.", "path_not_set");
}

static string Text(JsonObject body, string key) => body[key]?.GetValue<string>() ?? "";
static double Number(JsonObject body, string key) => body[key]!.GetValue<double>();

static void Merge(JsonObject target, JsonObject source)
{
    foreach (var (key, value) in source.ToList())
    {
        if (value is JsonObject section && target[key] is JsonObject existing)
            Merge(existing, section);
        else
            target[key] = value?.DeepClone();
    }
}

async Task WatchParentAsync()
{
    while (parentPid <= 0 || IsAlive(parentPid))
        await Task.Delay(1000);
    Log($"parent process {parentPid} ended");
    Environment.Exit(0);
}

static bool IsAlive(int pid)
{
    try
    {
        using var process = Process.GetProcessById(pid);
        return !process.HasExited;
    }
    catch (ArgumentException)
    {
        return false;
    }
}

static void Log(string message) => Console.Error.WriteLine($"INFO: {message}");

class ApiError(int status, string message, string code) : Exception(message)
{
    public int Status { get; } = status;
    public string Code { get; } = code;
}
