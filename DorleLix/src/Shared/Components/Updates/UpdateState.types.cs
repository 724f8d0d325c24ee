namespace DorleLix.Modules.Shared.Components.Updates;

/// <summary>
/// Describes a user-facing top-level notice rendered by the shared update control.
/// </summary>
/// <param name="Title">
/// Gets the short notice title shown above the message body.
/// </param>
/// <param name="Message">
/// Gets the longer notice message shown below the title.
/// </param>
public sealed record UpdateNotice(string Title, string Message);

/// <summary>
/// Describes one selectable update version.
/// </summary>
/// <param name="Value">
/// Gets the stable dropdown value.
/// </param>
/// <param name="Label">
/// Gets the display text shown in the selector.
/// </param>
public sealed record UpdateChannelOption(string Value, string Label);
