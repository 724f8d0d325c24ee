/*
 * Outcomes an XModem transfer ends with: completion, cancellation by the user or the board,
 * NoProgress, NotReady, or failure.
 */
using System.IO.Ports;
using DorleLix.Modules.Shared.Services.Machine.Controller;

namespace DorleLix.Modules.Shared.Services.Machine.Connection
{
    public enum XModemOutcome
    {
        Completed,
        CancelledByUser,
        BoardCancelled,
        NoProgress,
        NotReady,
        Failed
    }
}
