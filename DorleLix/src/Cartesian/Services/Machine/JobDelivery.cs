namespace DorleLix.Modules.Cartesian.Services.Machine;

/// <summary>
/// How a job reaches the controller: streamed line by line, or copied to the SD card and run there.
/// </summary>
public enum JobDelivery
{
    Streaming,
    SdCard
}
