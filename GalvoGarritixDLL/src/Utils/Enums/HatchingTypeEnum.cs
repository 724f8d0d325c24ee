namespace GalvoGarritixDLL.Utils.Enums
{
    /// <summary>
    /// Hatching pattern used to fill closed shapes (HatchingParameters.HatchingType).
    /// </summary>
    public enum HatchingTypeEnum
    {
        Linear,
        Sector
    }
}
