using System.Dynamic;
using System.Text.Json;
using System.Text.Json.Serialization;
using LibreHardwareMonitor.Hardware;

namespace TorlaVio;

/// <summary>
/// Value, Min and Max are null when the sensor has no reading.
/// </summary>
public record SensorReading(string Id, string Name, string Type, double? Value, double? Min, double? Max, string Unit);
public record HardwareReading(string Id, string Name, string Type, List<SensorReading> Sensors);
