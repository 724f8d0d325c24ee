/*
 * Converts values to and from the text the machine exchanges, independent of culture. Also turns
 * machine states into display names and holds fixed messages for hardware that is absent.
 */
using System.Reflection;

namespace DorleLix.Modules.Cartesian.Services.Machine.Utils;

public class Common
{
    public static string FormatFloat(float num)
    {
        // F2 uses the current culture, so the comma is swapped for a dot. For example, 3.14159
        // gives "3,14" under a comma-decimal culture, which becomes "3.14".
        return num.ToString("F2").Replace(',', '.');
    }

    public static bool ParseMachineBool(string value, bool fallback = false)
    {
        if (bool.TryParse(value, out bool result)) return result;

        // "True" or "false" parse as booleans; otherwise "0" gives false, "2" gives true, and
        // "abc" gives the fallback.
        return int.TryParse(
                   value,
                   System.Globalization.NumberStyles.Integer,
                   System.Globalization.CultureInfo.InvariantCulture,
                   out int intResult)
            ? intResult != 0
            : fallback;
    }


    public static string GetDescription(Enums.MachineState state)
    {
        // Hold returns "Pausado". A value with no named field or no Description attribute returns
        // its ToString text.
        System.Reflection.FieldInfo? field = state.GetType().GetField(state.ToString());
        return field?.GetCustomAttribute<System.ComponentModel.DescriptionAttribute>()?.Description
               ?? state.ToString();
    }

    public static class ErrorMessages
    {
        public const string NoFrontDoor =
            "Esta máquina não possui porta frontal.";

        public const string NoTemperatureSensor =
            "Esta máquina não possui sensor de temperatura.";

        public const string NoWaterLevelSensor =
            "Esta máquina não possui sensor de nível.";

        public const string NoWaterFlowSensor =
            "Esta máquina não possui sensor de fluxo.";
    }
}
