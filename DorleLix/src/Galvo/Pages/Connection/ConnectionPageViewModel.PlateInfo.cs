namespace DorleLix.Modules.Galvo.Pages.Connection {
    /// <summary>
    /// Represents one compact row in the Plate Info expander.
    /// </summary>
    /// <param name="Label">The displayed row label.</param>
    /// <param name="Value">The displayed row value.</param>
    /// <param name="Alert">A value indicating whether the row should use warning color.</param>
    public sealed record PlateInfoRow(string Label, string Value, bool Alert = false);
}
