using DorleLix.Modules.Shared.Services.Machine.Connection;

namespace DorleLix.Modules.Cartesian.Services.Machine;

/// <summary>
/// Decision logic for how to move a job from disk to the controller for execution:
/// stream commands over the transport, or copy the file to the internal SD card and
/// run it on-board.
/// </summary>
public static class CartesianJobDelivery
{
    /// <summary>
    /// preferUsbStreaming is read only when a card is present over USB; for example (true, false,
    /// true) gives SdCard because the connection is not USB.
    /// </summary>
    public static JobDelivery Decide(bool hasSdCard, bool isUsbConnection, bool preferUsbStreaming)
    {
        // No on-board storage, or no card fitted: there is nowhere else to run from.
        if (!hasSdCard)
            return JobDelivery.Streaming;

        // Non-USB connections always run the job from the card.
        if (!isUsbConnection)
            return JobDelivery.SdCard;

        // USB-only: honour the transport-dependent preference.
        return preferUsbStreaming ? JobDelivery.Streaming : JobDelivery.SdCard;
    }
}
