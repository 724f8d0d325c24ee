using Avalonia;
using Avalonia.Input;
using DorleLix.Modules.Shared.Utils;

namespace DorleLix.Modules.Shared.Features.Svg.SvgWorkspace;

/// <summary>
/// Passos de deslocamento por seta do SvgWorkspace: passo base (padrão 0,1 mm) e passo
/// longo (padrão 1 mm); Ctrl ou Shift usam o passo longo, Alt a fração fina de 0,01 mm.
/// Os passos vêm de Globals.UserSettings.
/// </summary>
public static class KeyboardNudge
{
    /// <summary>Passo base padrão: 0,1 mm.</summary>
    public const double DefaultStepMm = 0.1;

    /// <summary>Passo longo padrão: 1 mm.</summary>
    public const double DefaultLongStepMm = 1.0;

    /// <summary>Fração fina com Alt: 0,01 mm.</summary>
    public const double FineStepMm = 0.01;

    /// <summary>Limite inferior aceito na UI/setter de UserSettings.</summary>
    public const double MinStepMm = FineStepMm;

    /// <summary>Limite superior aceito na UI/setter de UserSettings.</summary>
    public const double MaxStepMm = 100.0;

    /// <summary>Passos resolvidos do UserSettings atual (com sanitização), com fallback para os padrões na ausência.</summary>
    public static NudgeSteps CurrentSteps => StepsFrom(Globals.UserSettings?.AppSettings);

    /// <summary>
    /// With no settings, the defaults are returned as they are; otherwise each stored step is
    /// sanitised on its own.
    /// </summary>
    public static NudgeSteps StepsFrom(SettingsManager.AppSettings? app) =>
        app is null
            ? NudgeSteps.Default
            : new NudgeSteps(app.PassoSetasMm, app.PassoLongoSetasMm).Sanitize();

    /// <summary>Passo (mm) para os modificadores: Ctrl/Shift = longo; Alt = fino; senão o base.</summary>
    public static double StepFor(KeyModifiers modifiers, NudgeSteps steps)
    {
        // Ctrl/Shift are checked first, so Ctrl+Alt or Shift+Alt uses the long step, not the fine
        // one.
        if (modifiers.HasFlag(KeyModifiers.Control) || modifiers.HasFlag(KeyModifiers.Shift))
            return steps.LongStepMm;
        // The Alt step is always the 0.01 mm constant and never comes from settings.
        return modifiers.HasFlag(KeyModifiers.Alt) ? FineStepMm : steps.StepMm;
    }

    /// <summary>
    /// Deslocamento (+X à direita, +Y para baixo) da seta correspondente, ou
    /// <c>null</c> se a tecla/modificadores não forem um passo de nudge (Meta nunca desloca).
    /// Sem <c>steps</c>, os passos vêm de <see cref="CurrentSteps"/>.
    /// </summary>
    public static Vector? DeltaFor(Key key, KeyModifiers modifiers) =>
        DeltaFor(key, modifiers, CurrentSteps);

    public static Vector? DeltaFor(Key key, KeyModifiers modifiers, NudgeSteps steps)
    {
        // Meta blocks nudging even when other modifiers are also held.
        if (modifiers.HasFlag(KeyModifiers.Meta))
            return null;

        var step = StepFor(modifiers, steps);

        // Up is negative Y because +Y points down.
        return key switch
        {
            Key.Left => new Vector(-step, 0),
            Key.Right => new Vector(step, 0),
            Key.Up => new Vector(0, -step),
            Key.Down => new Vector(0, step),
            _ => null,
        };
    }

    public readonly record struct NudgeSteps(double StepMm, double LongStepMm)
    {
        public static NudgeSteps Default { get; } = new(DefaultStepMm, DefaultLongStepMm);

        public NudgeSteps Sanitize() => new(
            Clamp(StepMm, DefaultStepMm),
            Clamp(LongStepMm, DefaultLongStepMm));

        /// <summary>
        /// NaN or infinity fall back to that step's default. Finite values are clamped: 0 becomes
        /// 0.01 and 250 becomes 100. The long step is not forced above the base step.
        /// </summary>
        private static double Clamp(double value, double fallback)
        {
            if (!double.IsFinite(value))
                return fallback;

            return Math.Clamp(value, MinStepMm, MaxStepMm);
        }
    }
}
