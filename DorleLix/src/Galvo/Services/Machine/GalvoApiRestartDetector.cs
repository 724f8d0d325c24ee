namespace DorleLix.Modules.Galvo.Services.Machine;

/// <summary>
/// Detects a genuine GalvoService runtime restart without treating a transient
/// /system/discover failure as a process restart.
/// </summary>
public sealed class GalvoApiRestartDetector
{
    private int _knownPort;

    public void Reset(int port) => _knownPort = port;

    public bool HasRestarted(int currentPort)
    {
        // A port of zero or less means discovery failed. It is ignored and the known port is kept,
        // so it never counts as a restart.
        if (currentPort <= 0)
            return false;

        if (_knownPort <= 0)
        {
            _knownPort = currentPort;
            return false;
        }

        if (currentPort == _knownPort)
            return false;

        _knownPort = currentPort;
        return true;
    }
}
