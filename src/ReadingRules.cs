/*
 * Filters sensor readings, returning null for NaN, infinite or placeholder values so callers treat
 * them as absent.
 */
namespace TorlaVio;

public static class ReadingRules
{
    public static double? Normalize(string? hardwareType, string? sensorType, double? value, bool pawnAvailable)
    {
        if (value is null || double.IsNaN(value.Value) || double.IsInfinity(value.Value)) return null;
        if (hardwareType == "Storage" && sensorType == "Temperature" && value <= 0) return null;
        // A zero CPU temperature is always discarded, but zero power or clock only when
        // pawnAvailable is false.
        if (hardwareType == "Cpu" && value == 0 && (sensorType == "Temperature" || (!pawnAvailable && (sensorType == "Power" || sensorType == "Clock")))) return null;
        return value;
    }
}
