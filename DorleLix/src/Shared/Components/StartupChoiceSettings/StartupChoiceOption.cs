using DorleLix.Modules.Shared.Services.Machine.Utils;
using static DorleLix.Modules.Shared.Services.Machine.Utils.Enums;
using IconPacks.Avalonia.Lucide;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;

namespace DorleLix.Modules.Shared.Components.StartupChoiceSettings
{
    /// <summary>
    /// A selectable card on the startup-choice screen. A card is either a concrete
    /// machine <i>line</i> or a <i>model</i>.
    /// </summary>
    public sealed class StartupChoiceOption : ReactiveObject
    {
        /// <summary>
        /// Whether the card can currently be chosen.
        /// </summary>
        [Reactive]
        public bool IsAvailable { get; set; }

        /// <summary>
        /// Setting this from outside raises change notification for the view. This class does not
        /// clear the flag on other cards.
        /// </summary>
        [Reactive]
        public bool IsSelected { get; set; }

        /// <summary>The concrete line this card resolves to. Drives the brush keys.</summary>
        public required MachineLine Line { get; init; }

        /// <summary>Stored startup choice value —
        /// the line name for a line card, or the machine model code for a model card.</summary>
        public required string StartupChoice { get; init; }

        public required string Title { get; init; }

        public required string Subtitle { get; init; }
        
        public string? Badge { get; init; }
        /// <summary>
        /// An empty string counts the same as null, so the view can hide the badge on this flag
        /// alone.
        /// </summary>
        public bool HasBadge => !string.IsNullOrEmpty(Badge);

        public required PackIconLucideKind Icon { get; init; }

        /// <summary>Hero photo — <see cref="MachineModel.Unknown"/> when there is
        /// no photo (a placeholder is shown instead).</summary>
        public MachineModel Photo { get; init; }

        /// <summary>
        /// Photo is an enum value, so "no photo" is the Unknown member rather than null. Unknown
        /// cards show the placeholder.
        /// </summary>
        public bool HasPhoto => Photo != MachineModel.Unknown;

        /// <summary>Resource key of the solid accent used on the selected border and
        /// the surface sheen, resolved to the card line's palette.</summary>
        public string BrushKey => Line != MachineLine.Unknown
            ? MachineLines.BrushKey(Line)
            : "DueAccentBrush";

        /// <summary>Resource key of the soft wash used on the detected icon tile,
        /// resolved to the card line's palette.</summary>
        public string TintBrushKey => Line != MachineLine.Unknown
            ? $"Line{Line}TintBrush"
            : "DueAccentTintBrush";
    }
}
