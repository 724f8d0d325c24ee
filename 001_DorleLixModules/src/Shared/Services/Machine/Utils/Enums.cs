namespace DorleLix.Modules.Shared.Services.Machine.Utils
{

    public enum MachineStatusType
    {
        /// <summary>
        /// The explicit 0 makes Uninitialized the type's default value.
        /// </summary>
        Uninitialized = 0,
        Disconnected,
        Operational,
        Working
    }

    public enum MachineLine
    {
        /// <summary>
        /// None = 0 is the default, and the numbers are explicit, so keep them unchanged wherever
        /// values are stored.
        /// </summary>
        None = 0,
        Start = 1,
        Flow = 2,
        Pulsa = 3,
        Ultra = 4
    }
}
