// Stands in for the Cartesian laser machine's controller: a GRBL 1.1 interpreter with the
// custom $-settings, the ESP3D-style [ESPxxx] commands and the SD card that the app uses.
// It keeps position, settings and SD files in memory and moves in simulated time.
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace GrblMachine;

public sealed class Machine
{
    public const string Banner = "Grbl 1.1h ['$' for help]";
    const int PlannerBlocks = 16;
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    readonly object _gate = new();
    readonly Options _opt;
    readonly Queue<Block> _planner = new();
    Block? _current;
    int _generation;

    // Machine position and offsets (G54 and G92), X Y Z A in mm.
    readonly double[] _mpos = new double[4];
    readonly double[] _g54 = new double[4];
    readonly double[] _g92 = new double[4];
    bool _relative;
    double _feed;
    int _spindle;
    string _laserMode = "M5";
    bool _mist, _cooler, _aimLaser, _sensorsOn = true;
    bool _alarm, _homing, _hold, _jobActive;
    bool _door;
    int _sensorError;
    bool _rotaryEnabled;
    string _rotaryDiameter = "0";

    readonly SortedDictionary<int, string> _settings = new()
    {
        [0] = "10", [1] = "250", [2] = "0", [3] = "0", [4] = "0", [5] = "0", [6] = "0", [10] = "1",
        [11] = "0.010", [12] = "0.002", [13] = "0", [20] = "1", [21] = "0", [22] = "1", [23] = "3",
        [24] = "500.000", [25] = "3000.000", [26] = "250", [27] = "2.000", [30] = "1000", [31] = "0",
        [32] = "1", [49] = "1.000", [50] = "1", [51] = "0", [52] = "10",
        [100] = "80.000", [101] = "80.000", [102] = "80.000", [103] = "80.000",
        [110] = "20000.000", [111] = "20000.000", [112] = "3000.000", [113] = "20000.000",
        [120] = "1500.000", [121] = "1500.000", [122] = "500.000", [123] = "1500.000",
        [130] = "400.000", [131] = "300.000", [132] = "50.000", [133] = "360.000",
    };
    readonly SortedDictionary<string, string> _namedSettings = new(StringComparer.OrdinalIgnoreCase)
    {
        ["$Sensors/EnableTherm"] = "On", ["$Sensors/EnableWaterLevel"] = "On",
        ["$Sensors/EnableWaterFlowRate"] = "On", ["$Actuators/CoolerPointerPwmJob"] = "100",
        ["$Actuators/CoolerPointerPwmIdle"] = "40", ["$Actuators/MistPwmFadeDuration"] = "500",
    };

    public SdCard Sd { get; } = new();
    public WifiSettings Wifi { get; } = new();

    /// <summary>Unsolicited output (reset banner, restart): every open channel gets it.</summary>
    public event Action<string>? Broadcast;

    public Machine(Options opt)
    {
        _opt = opt;
        _door = opt.DoorOpen;
        _sensorError = opt.SensorError;
        new Thread(MotionLoop) { IsBackground = true, Name = "motion" }.Start();
    }

    sealed record Block(double[] Target, double Feed, bool Jog, double DwellMs = 0)
    {
        public double[] Start = new double[4];
        public double Elapsed, Duration;
    }

    // ---------------------------------------------------------------- realtime bytes

    /// <summary>'?' status, '!' feed hold, '~' resume, 0x18 soft reset. Returns the reply, if any.</summary>
    public string? Realtime(char c)
    {
        switch (c)
        {
            case '?': return StatusReport() + "\r\n";
            // A hold here also freezes a jog where it stands, and '~' resumes it; GRBL instead
            // cancels a jog on feed hold and discards the jog motions still queued.
            case '!': lock (_gate) { if (_current != null || _planner.Count > 0 || _jobActive) _hold = true; } return null;
            case '~': lock (_gate) { _hold = false; Monitor.PulseAll(_gate); } return null;
            case '\u0018': return SoftReset();
            case '\u00a2': lock (_gate) _sensorsOn = !_sensorsOn; return null;
        }
        return null;
    }

    public string SoftReset()
    {
        lock (_gate)
        {
            bool moving = _current != null || _planner.Count > 0 || _homing;
            _planner.Clear();
            _current = null;
            _jobActive = false;
            _hold = false;
            _homing = false;
            _relative = false;
            _laserMode = "M5";
            _mist = _cooler = false;
            _generation++;
            if (moving) _alarm = true;
            Monitor.PulseAll(_gate);
            return "\r\n" + Banner + "\r\n" + (_alarm ? "[MSG:'$H'|'$X' to unlock]\r\n" : "");
        }
    }

    public string StatusReport()
    {
        lock (_gate)
        {
            var pos = CurrentPosition();
            var wco = Wco();
            var sb = new StringBuilder("<").Append(StateName());
            sb.Append("|MPos:").Append(Join(pos));
            // FS gives the feed programmed for the block now running, not the actual real-time
            // rate that GRBL reports.
            sb.Append("|FS:").Append(((_current?.Feed) ?? 0).ToString("0", Inv)).Append(',').Append(_spindle);
            if (_door) sb.Append("|Pn:D");
            // Sensor readings: temperature (ºC), water level (1 = full), water flow (%, while the pump runs).
            if (_sensorsOn) sb.Append("|Sen:24.5,1,").Append(_mist ? "80" : "0");
            // WCO goes into every report here; GRBL adds it only every so many reports or after
            // the offsets change.
            sb.Append("|WCO:").Append(Join(wco));
            return sb.Append('>').ToString();
        }
    }

    string StateName()
    {
        if (_sensorError > 0) return "Sen:" + _sensorError;
        if (_door) return "Door:1";
        if (_alarm) return "Alarm";
        if (_homing) return "Home";
        if (_hold) return "Hold:0";
        if (_current != null || _planner.Count > 0) return (_current ?? _planner.Peek()).Jog ? "Jog" : "Run";
        return _jobActive ? "Run" : "Idle";
    }

    /// <summary>Console control of the signals the app watches: door and water/temperature sensors.</summary>
    public void SetDoor(bool open) { lock (_gate) { HoldIfBusy(open); _door = open; Monitor.PulseAll(_gate); } }
    public void SetSensorError(int code) { lock (_gate) { HoldIfBusy(code > 0); _sensorError = code; Monitor.PulseAll(_gate); } }

    // A door opened or a sensor tripped mid-job holds it: the job goes on only after '~'.
    void HoldIfBusy(bool tripped) => _hold |= tripped && (_current != null || _planner.Count > 0 || _jobActive);
    public void RaiseAlarm() { lock (_gate) _alarm = true; }

    // ---------------------------------------------------------------- lines

    /// <summary>
    /// Runs one line as GRBL does and returns what it prints, "ok" or "error:N" last. Motion
    /// waits here while the planner is full; null means a reset dropped the line.
    /// </summary>
    public string? Line(string raw)
    {
        var line = StripComments(raw).Trim();
        if (line.Length == 0) return "ok";
        if (line.StartsWith('$')) return Dollar(line);
        return GCode(line);
    }

    static string StripComments(string line)
    {
        var semi = line.IndexOf(';');
        if (semi >= 0) line = line[..semi];
        return Regex.Replace(line, @"\([^)]*\)", "");
    }

    string? Dollar(string line)
    {
        var upper = line.ToUpperInvariant();
        switch (upper)
        {
            case "$": return "[HLP:$$ $# $G $I $N $x=val $Nx=line $J=line $SLP $C $X $H ~ ! ? ctrl-x]\r\nok";
            case "$$":
                lock (_gate) return string.Concat(_settings.Select(s => $"${s.Key}={s.Value}\r\n")) + "ok";
            case "$+":
                lock (_gate) return string.Concat(_namedSettings.Select(s => $"{s.Key}={s.Value}\r\n")) + "ok";
            case "$I":
                return $"[VER:1.1h.{_opt.Firmware}:{_opt.Model}]\r\n[OPT:VZL,15,128]\r\n[MSG:Using machine:{_opt.Model}]\r\nok";
            case "$G": return ParserState() + "\r\nok";
            case "$#":
                // Only G54, G92 and TLO are listed; GRBL's $# also prints G55 to G59, G28, G30 and
                // the last probe result (PRB).
                lock (_gate)
                    return $"[G54:{Join(_g54)}]\r\n[G92:{Join(_g92)}]\r\n[TLO:0.000]\r\nok";
            case "$X":
                lock (_gate)
                {
                    if (!_alarm) return "ok";
                    _alarm = false;
                    return "[MSG:Caution: Unlocked]\r\nok";
                }
            case "$H": return Home(requireSetting: true);
            // These only answer ok here: GRBL lists the startup lines for $N, toggles check mode
            // for $C and puts the machine to sleep for $SLP.
            case "$N": case "$C": case "$SLP": return "ok";
        }

        if (upper.StartsWith("$J=")) return Jog(line[3..]);

        var eq = line.IndexOf('=');
        if (eq < 0) return "error:3";
        var key = line[..eq];
        var value = line[(eq + 1)..].Trim();
        lock (_gate)
        {
            if (_current != null || _planner.Count > 0 || _jobActive) return "error:8";
            if (int.TryParse(key[1..], NumberStyles.None, Inv, out var number))
            {
                if (!double.TryParse(value, NumberStyles.Float, Inv, out _)) return "error:2";
                _settings[number] = value;
                return "ok";
            }
            if (!key.Contains('/')) return "error:3";
            _namedSettings[key] = value;
            return "ok";
        }
    }

    string ParserState()
    {
        // Motion mode and coordinate system always read G0 and G54 here, whatever was last
        // programmed; GRBL reports the active modal values.
        lock (_gate)
            return $"[GC:G0 G54 G17 G21 {(_relative ? "G91" : "G90")} G94 {_laserMode} {(_mist ? "M7" : _cooler ? "M8" : "M9")} T0 F{_feed.ToString("0", Inv)} S{_spindle}]";
    }

    /// <summary>$H and [ESP582]: the machine runs to its switches and sets machine zero there.</summary>
    public string Home(bool requireSetting)
    {
        lock (_gate)
        {
            if (requireSetting && Setting(22) == 0) return "error:5";
            if (_current != null || _planner.Count > 0 || _jobActive) return "error:8";
            if (_door) return "error:9";
            _homing = true;
        }
        Thread.Sleep(Scaled(1500));
        lock (_gate)
        {
            if (!_homing) return "error:9";
            _homing = false;
            _alarm = false;
            Array.Clear(_mpos);
        }
        return "ok";
    }

    string? Jog(string body)
    {
        var words = ParseWords(body);
        if (words == null) return "error:1";
        bool relative = _relative;
        foreach (var (letter, value) in words)
            if (letter == 'G') relative = value switch { 91 => true, 90 => false, _ => relative };
        var feed = words.LastOrDefault(w => w.Letter == 'F').Value;
        if (feed <= 0) return "error:22";
        lock (_gate)
        {
            if (_alarm || _door || _homing) return "error:9";
            // Jogs run only from Idle or behind other jogs.
            if (_jobActive || (_current ?? _planner.LastOrDefault()) is { Jog: false }) return "error:8";
        }
        return Queue(TargetFrom(words, relative), feed, jog: true);
    }

    string? GCode(string line)
    {
        var words = ParseWords(line);
        if (words == null) return "error:1";
        lock (_gate)
            if (_alarm) return "error:9";

        bool motion = false, dwell = false, setOffset = false;
        int? motionMode = null;
        foreach (var (letter, value) in words)
        {
            if (letter == 'G')
            {
                switch (value)
                {
                    // G2 and G3 become straight moves to the end point; I, J and R words are
                    // parsed but never used, where GRBL cuts an arc.
                    case 0 or 1 or 2 or 3: motionMode = (int)value; break;
                    case 4: dwell = true; break;
                    case 90: _relative = false; break;
                    case 91: _relative = true; break;
                    case 10 or 92: setOffset = true; break;
                    case 92.1: Array.Clear(_g92); break;
                    case 28: motionMode = 28; break;
                    case 17 or 18 or 19 or 20 or 21 or 40 or 49 or 53 or 54 or 61 or 80 or 93 or 94 or 91.1: break;
                    default: return "error:20";
                }
            }
            else if (letter == 'M')
            {
                switch (value)
                {
                    case 3 or 4: _laserMode = "M" + value; break;
                    case 5: _laserMode = "M5"; break;
                    case 7: _mist = true; break;
                    case 8: _cooler = true; break;
                    case 9: _mist = _cooler = false; break;
                    // M20/M21: dynamic acceleration on/off, M0-M2/M30: program pause/end.
                    case 0 or 1 or 2 or 30 or 20 or 21: break;
                    default: return "error:20";
                }
            }
            else if (letter == 'F') _feed = value;
            else if (letter == 'S') _spindle = (int)value;
            else if ("XYZA".Contains(letter)) motion = true;
        }

        if (setOffset)
        {
            SetOffsets(words);
            return "ok";
        }
        if (dwell)
        {
            var seconds = words.LastOrDefault(w => w.Letter == 'P').Value;
            return Queue(CurrentTarget(), 0, jog: false, dwellMs: seconds * 1000);
        }
        // G28 runs straight to machine zero at rapid feed and ignores any axis words; GRBL first
        // moves through the point those words give, then to the position stored by G28.1, which is
        // machine zero until one is stored.
        if (motionMode == 28) return Queue(new double[4], RapidFeed(), jog: false);
        if (motionMode is not null) _motionMode = motionMode.Value;
        if (!motion) return "ok";
        if (_motionMode != 0 && _feed <= 0) return "error:22";
        // No target is checked against the travel in $130 to $132, even with $20=1; GRBL with soft
        // limits on rejects such a move with an alarm.
        return Queue(TargetFrom(words, _relative), _motionMode == 0 ? RapidFeed() : _feed, jog: false);
    }

    int _motionMode;

    void SetOffsets(List<(char Letter, double Value)> words)
    {
        lock (_gate)
        {
            bool g10 = words.Any(w => w.Letter == 'G' && w.Value == 10);
            int l = (int)words.LastOrDefault(w => w.Letter == 'L').Value;
            var pos = CurrentPosition();
            for (int i = 0; i < 4; i++)
            {
                var word = words.Where(w => w.Letter == "XYZA"[i]).Select(w => (double?)w.Value).LastOrDefault();
                if (word is not { } v) continue;
                // The P word is ignored, so G10 L2 and G10 L20 always write G54; GRBL picks the
                // coordinate system to change by P.
                if (!g10) _g92[i] = pos[i] - _g54[i] - v;
                else if (l == 20) _g54[i] = pos[i] - _g92[i] - v;
                else _g54[i] = v;
            }
        }
    }

    /// <summary>G-code words, letter and number; null when a word has no letter or no number.</summary>
    static List<(char Letter, double Value)>? ParseWords(string text)
    {
        var words = new List<(char, double)>();
        var compact = Regex.Replace(text.ToUpperInvariant(), @"\s", "");
        var matches = Regex.Matches(compact, @"([A-Z])([-+]?[0-9]*\.?[0-9]*)");
        if (string.Concat(matches.Select(m => m.Value)) != compact) return null;
        foreach (Match m in matches)
        {
            if (!double.TryParse(m.Groups[2].Value, NumberStyles.Float, Inv, out var value)) return null;
            words.Add((m.Groups[1].Value[0], value));
        }
        return words;
    }

    double[] TargetFrom(List<(char Letter, double Value)> words, bool relative)
    {
        lock (_gate)
        {
            var target = CurrentTarget();
            var wco = Wco();
            for (int i = 0; i < 4; i++)
            {
                var word = words.Where(w => w.Letter == "XYZA"[i]).Select(w => (double?)w.Value).LastOrDefault();
                if (word is { } v) target[i] = relative ? target[i] + v : v + wco[i];
            }
            return target;
        }
    }

    /// <summary>Where the last queued move ends: the start of the next one.</summary>
    double[] CurrentTarget()
    {
        lock (_gate)
            return (double[])(_planner.LastOrDefault()?.Target ?? _current?.Target ?? _mpos).Clone();
    }

    double RapidFeed() => Math.Max(Setting(110), 1);

    double Setting(int n)
    {
        lock (_gate)
            return _settings.TryGetValue(n, out var v) && double.TryParse(v, NumberStyles.Float, Inv, out var d) ? d : 0;
    }

    /// <summary>Adds a block to the planner, waiting while its 16 blocks are taken.</summary>
    string? Queue(double[] target, double feed, bool jog, double dwellMs = 0)
    {
        lock (_gate)
        {
            var generation = _generation;
            while (_planner.Count >= PlannerBlocks && generation == _generation)
                Monitor.Wait(_gate);
            if (generation != _generation) return null;
            _planner.Enqueue(new Block(target, feed, jog, dwellMs));
            Monitor.PulseAll(_gate);
            return "ok";
        }
    }

    void MotionLoop()
    {
        var step = TimeSpan.FromMilliseconds(20);
        while (true)
        {
            lock (_gate)
            {
                while (_current == null && _planner.Count == 0) Monitor.Wait(_gate);
                if (_current == null)
                {
                    _current = _planner.Dequeue();
                    _current.Start = (double[])_mpos.Clone();
                    var distance = Math.Sqrt(_current.Target.Zip(_mpos, (t, p) => (t - p) * (t - p)).Sum());
                    // Each block runs at one constant speed for distance / feed minutes, with no
                    // acceleration (the $120 to $123 settings are never read), and rapids use $110
                    // for every axis instead of per-axis limits as in GRBL. Example: 10 mm at F600
                    // gives 1000 ms, then divided by the Speed option.
                    _current.Duration = Scaled(_current.DwellMs + (_current.Feed > 0 ? distance / _current.Feed * 60000 : 0));
                    Monitor.PulseAll(_gate);
                }
                if (_hold || _door || _sensorError > 0) { Monitor.Wait(_gate, step); continue; }
                _current.Elapsed += step.TotalMilliseconds;
                var f = _current.Duration <= 0 ? 1 : Math.Min(1, _current.Elapsed / _current.Duration);
                for (int i = 0; i < 4; i++) _mpos[i] = _current.Start[i] + (_current.Target[i] - _current.Start[i]) * f;
                if (f >= 1) { _current = null; Monitor.PulseAll(_gate); }
            }
            Thread.Sleep(step);
        }
    }

    /// <summary>
    /// However long the move, a block takes at most 2000 ms of real time, so long jobs finish
    /// within seconds.
    /// </summary>
    int Scaled(double ms) => (int)Math.Min(ms / _opt.Speed, 2000);

    double[] CurrentPosition() => (double[])_mpos.Clone();
    double[] Wco() => _g54.Zip(_g92, (a, b) => a + b).ToArray();
    static string Join(double[] v) => string.Join(',', v.Select(x => x.ToString("0.000", Inv)));

    /// <summary>Waits until the planner has run every queued block (end of a job).</summary>
    void WaitIdle(int generation)
    {
        lock (_gate)
            while ((_current != null || _planner.Count > 0) && generation == _generation)
                Monitor.Wait(_gate, 50);
    }

    // ---------------------------------------------------------------- ESP3D-style commands

    /// <summary>
    /// Runs an [ESPnnn] command. Text is what the board prints before its "ok"; Ok false means it
    /// answers "error:N" instead (the code is in Text).
    /// </summary>
    public (bool Ok, string Text) Esp(string command)
    {
        var m = Regex.Match(command, @"^\[ESP(\d+)\](.*)$", RegexOptions.Singleline);
        if (!m.Success) return (false, "error:3");
        var arg = m.Groups[2].Value.Trim();
        var path = arg.TrimStart('/');
        switch (m.Groups[1].Value)
        {
            case "100": Wifi.Ssid = arg; return (true, "");
            case "101": Wifi.Password = arg; return (true, "");
            case "110": Wifi.RequestedMode = arg.ToUpperInvariant(); return (true, "");
            case "444":
                if (!arg.Equals("RESTART", StringComparison.OrdinalIgnoreCase)) return (true, "");
                Restart();
                return (true, "Restarting");
            case "420": return (true, Wifi.Report(_opt.Firmware));
            case "800":
                return (true, $"FW version:{_opt.Firmware} # FW target:grbl-embedded # FW HW:{(_opt.NoSd ? "No SD" : "Direct SD")} # primary sd:/sd # secondary sd:none # authentication:no # webcommunication: Sync: {_opt.WsPort} # hostname:{_opt.Model} # machine:{_opt.Model} # axis:4");
            case "200": return (true, _opt.NoSd ? "No SD card" : "SD card detected");
            case "210": return _opt.NoSd ? (false, "error:60") : (true, Sd.Listing());
            case "215": return Sd.Delete(path) ? (true, "") : (false, "error:61");
            case "205": Sd.Clear(); return (true, "");
            case "221":
                return Sd.Read(path) is { } content
                    ? (true, content.Replace("\r\n", "\n").TrimEnd('\n').Replace("\n", "\r\n"))
                    : (false, "error:61");
            case "220": return RunFile(path) ? (true, "") : (false, "error:61");
            case "222": return FrameFile(path) ? (true, "") : (false, "error:61");
            case "567": lock (_gate) _aimLaser = !_aimLaser; return (true, "");
            case "568":
                lock (_gate) for (int i = 0; i < 2; i++) _g54[i] = _mpos[i] - _g92[i];
                return (true, "");
            case "569": return Line("$J=G90 G21 F5000 X0 Y0") is "ok" or null ? (true, "") : (false, "error:8");
            case "570": return Frame(arg) ? (true, "") : (false, "error:3");
            case "571": return (true, MachineInfoJson());
            case "572": lock (_gate) _mist = true; return (true, "");
            case "573": lock (_gate) _mist = false; return (true, "");
            case "582": return Home(requireSetting: false) == "ok" ? (true, "") : (false, "error:9");
            case "583":
                foreach (Match kv in Regex.Matches(arg, @"([A-Z])=([^ ]*)"))
                    lock (_gate)
                        if (kv.Groups[1].Value == "V") _rotaryDiameter = kv.Groups[2].Value;
                        else if (kv.Groups[1].Value == "E") _rotaryEnabled = kv.Groups[2].Value == "1";
                return (true, "");
            // [ESP775] (XMODEM upload) is taken by the serial link before it gets here.
            default: return (false, "error:3");
        }
    }

    void Restart()
    {
        ThreadPool.QueueUserWorkItem(_ =>
        {
            Thread.Sleep(500);
            SoftReset();
            Wifi.ApplyRequestedMode();
            Broadcast?.Invoke($"\r\n{Banner}\r\n[MSG:Using machine:{_opt.Model}]\r\n");
        });
    }

    /// <summary>[ESP570]X0=.. Y0=.. X1=.. Y1=.. (Z0/Z1 for the rotary frame): one pass around the box.</summary>
    bool Frame(string arg)
    {
        var v = Regex.Matches(arg, @"([XYZ])([01])=([-0-9.]+)")
            .ToDictionary(m => m.Groups[1].Value + m.Groups[2].Value, m => m.Groups[3].Value);
        var vertical = v.ContainsKey("Z0") ? "Z" : "Y";
        if (!v.ContainsKey("X0") || !v.ContainsKey("X1") || !v.ContainsKey(vertical + "0") || !v.ContainsKey(vertical + "1"))
            return false;
        return RunLines(new[]
        {
            $"G0 X{v["X0"]} {vertical}{v[vertical + "0"]}", $"G1 X{v["X1"]} F6000", $"G1 {vertical}{v[vertical + "1"]}",
            $"G1 X{v["X0"]}", $"G1 {vertical}{v[vertical + "0"]}"
        }, "G90");
    }

    bool FrameFile(string path)
    {
        if (Sd.Read(path) is not { } content) return false;
        var xs = Regex.Matches(content, @"X(-?[0-9.]+)").Select(m => double.Parse(m.Groups[1].Value, Inv)).DefaultIfEmpty(0).ToList();
        var ys = Regex.Matches(content, @"Y(-?[0-9.]+)").Select(m => double.Parse(m.Groups[1].Value, Inv)).DefaultIfEmpty(0).ToList();
        string F(double d) => d.ToString("0.###", Inv);
        return Frame($"X0={F(xs.Min())} Y0={F(ys.Min())} X1={F(xs.Max())} Y1={F(ys.Max())}");
    }

    /// <summary>[ESP220]: runs a card file on board, as a job that a soft reset ends.</summary>
    bool RunFile(string path)
    {
        if (Sd.Read(path) is not { } content) return false;
        return RunLines(content.Split('\n'), null);
    }

    bool RunLines(IEnumerable<string> lines, string? first)
    {
        int generation;
        lock (_gate)
        {
            if (_alarm || _jobActive) return false;
            _jobActive = true;
            generation = _generation;
        }
        new Thread(() =>
        {
            if (first != null) Line(first);
            foreach (var line in lines)
            {
                lock (_gate) if (generation != _generation) return;
                Line(line);
            }
            WaitIdle(generation);
            lock (_gate) if (generation == _generation) _jobActive = false;
        }) { IsBackground = true }.Start();
        return true;
    }

    string MachineInfoJson()
    {
        lock (_gate)
        {
            string B(bool b) => b ? "1" : "0";
            string S(int n) => _settings.TryGetValue(n, out var v) ? v : "0";
            string N(string key) => _namedSettings.TryGetValue(key, out var v) ? v : "";
            bool On(string key) => N(key).Equals("On", StringComparison.OrdinalIgnoreCase);
            var info = new Dictionary<string, string>
            {
                ["version"] = _opt.Firmware, ["mode"] = Wifi.Mode, ["ip"] = "127.0.0.1", ["ssid"] = Wifi.Ssid,
                ["apSsid"] = Wifi.ApSsid, ["pump"] = B(_mist), ["cooler"] = B(_cooler),
                ["motorsLocked"] = B(S(1) == "255"), ["hasSensors"] = "1", ["hasTemperatureSensor"] = "1",
                ["hasWaterLevelSensor"] = "1", ["hasWaterFlowSensor"] = "1", ["hasCoolerPwm"] = "1",
                ["coolerPointerIsLed"] = "0", ["hasZAxis"] = "1", ["hasRotaryAxis"] = "1",
                ["rotaryAxisEnabled"] = B(_rotaryEnabled), ["rotaryDiameterMm"] = _rotaryDiameter,
                ["hasHoming"] = B(S(22) != "0"), ["sensors"] = B(_sensorsOn),
                ["therm"] = B(On("$Sensors/EnableTherm")), ["level"] = B(On("$Sensors/EnableWaterLevel")),
                ["flowrate"] = B(On("$Sensors/EnableWaterFlowRate")), ["wfrMultiplier"] = "1",
                ["coolerPointerPwmJob"] = N("$Actuators/CoolerPointerPwmJob"),
                ["coolerPointerPwmIdle"] = N("$Actuators/CoolerPointerPwmIdle"),
                ["dynamicAcceleration"] = "1", ["spindleSpeedCoefficient"] = S(49), ["laserAimPower"] = S(52),
                ["softLimits"] = S(20), ["frontDoor"] = S(50), ["automaticHoming"] = S(51),
                ["maxTravelX"] = S(130), ["maxTravelY"] = S(131),
            };
            return "{\"MACHINE_INFO\":[{" + string.Join(",", info.Select(kv => $"\"{kv.Key}\":\"{kv.Value}\"")) + "}]}";
        }
    }
}

/// <summary>The SD card: file names (without the leading '/') and their bytes.</summary>
public sealed class SdCard
{
    const long Capacity = 1L << 30;
    readonly SortedDictionary<string, byte[]> _files = new(StringComparer.OrdinalIgnoreCase);

    public void Write(string name, byte[] data) { lock (_files) _files[name.TrimStart('/')] = data; }
    public byte[]? Bytes(string name) { lock (_files) return _files.GetValueOrDefault(name.TrimStart('/')); }
    public string? Read(string name) => Bytes(name) is { } b ? Encoding.UTF8.GetString(b) : null;
    public bool Delete(string name) { lock (_files) return _files.Remove(name.TrimStart('/')); }
    public void Clear() { lock (_files) _files.Clear(); }

    public string Listing()
    {
        lock (_files)
        {
            var used = _files.Values.Sum(f => (long)f.Length);
            var sb = new StringBuilder();
            foreach (var (name, data) in _files) sb.Append($"[FILE:/{name}|SIZE:{data.Length}]\r\n");
            return sb.Append($"[SD Free:{Size(Capacity - used)} Used:{Size(used)} Total:{Size(Capacity)}]").ToString();
        }
    }

    public string Json()
    {
        lock (_files)
        {
            var used = _files.Values.Sum(f => (long)f.Length);
            var files = string.Join(",", _files.Select(f => $"{{\"name\":\"{f.Key}\",\"shortname\":\"{f.Key}\",\"size\":\"{Size(f.Value.Length)}\",\"datetime\":\"\"}}"));
            return $"{{\"files\":[{files}],\"path\":\"/\",\"total\":\"{Size(Capacity)}\",\"used\":\"{Size(used)}\",\"occupation\":\"{used * 100 / Capacity}\",\"mode\":\"direct\",\"status\":\"Ok\"}}";
        }
    }

    static string Size(long bytes) => bytes switch
    {
        < 1024 => $"{bytes}B",
        < 1024 * 1024 => (bytes / 1024.0).ToString("0.00", CultureInfo.InvariantCulture) + "KB",
        < 1024 * 1024 * 1024 => (bytes / 1048576.0).ToString("0.00", CultureInfo.InvariantCulture) + "MB",
        _ => (bytes / 1073741824.0).ToString("0.00", CultureInfo.InvariantCulture) + "GB",
    };
}

/// <summary>The board's WiFi: station credentials, the mode asked for ([ESP110]) and the one in use.</summary>
public sealed class WifiSettings
{
    public string Ssid { get; set; } = "";
    public string Password { get; set; } = "";
    public string ApSsid { get; } = "GRBL_ESP";
    public string RequestedMode { get; set; } = "AP";
    public string Mode { get; private set; } = "AP";

    /// <summary>After a restart the board joins the network it was given, or opens its own.</summary>
    public void ApplyRequestedMode() => Mode = RequestedMode == "STA" && Ssid.Length > 0 ? "STA" : "AP";

    /// <summary>
    /// Chip ID, CPU frequency, MAC address and IP are fixed values here, where a real board reports
    /// its own.
    /// </summary>
    public string Report(string firmware) =>
        $"Chip ID: 0\r\nCPU Frequency: 240Mhz\r\nFW version: {firmware}\r\nCurrent WiFi Mode: {Mode} (00:00:00:00:00:00)\r\n" +
        (Mode == "STA" ? $"Connected to: {Ssid}\r\n" : $"SSID: {ApSsid}\r\n") + "IP: 127.0.0.1";
}
