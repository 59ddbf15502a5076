/*
 * Samples hardware sensors through LibreHardwareMonitor, along with memory, fixed drives and CPU
 * load, into one SystemSnapshot per cycle. RunAsync opens the sensor computer and checks for the
 * PawnIO service once. It then calls Read in a loop until cancelled and closes the computer at the
 * end. Read walks every hardware item and its sub-hardware, passing each value, minimum and
 * maximum through ReadingRules.Normalize with the hardware type, sensor type and PawnIO flag.
 */
using LibreHardwareMonitor.Hardware;

namespace TorlaVio;

public record SensorReading(string Id, string Name, string Type, double? Value, double? Min, double? Max, string Unit);
public record HardwareReading(string Id, string Name, string Type, List<SensorReading> Sensors);

/// <summary>
/// Publishes the system panel about once a second until cancelled; a failing cycle becomes the
/// snapshot's Error, and sensors that cannot be opened leave the rest of the snapshot.
/// </summary>
sealed class SystemMonitor(Action<SystemSnapshot> publish)
{
    /// <summary>
    /// 2^30 bytes; for example, 17,179,869,184 bytes converts to 16.0.
    /// </summary>
    const double GiB = 1 << 30;
    /// <summary>
    /// Created on the first successful Read and kept, since a rate counter's first NextValue
    /// returns 0 and only later calls give real values.
    /// </summary>
    System.Diagnostics.PerformanceCounter? cpu;

    public async Task RunAsync(CancellationToken stop)
    {
        var computer = new Computer { IsCpuEnabled = true, IsGpuEnabled = true, IsMotherboardEnabled = true, IsStorageEnabled = true };
        var error = "";
        // An open failure becomes the error text carried by every later snapshot, while memory and
        // drives are still reported.
        try { computer.Open(); }
        catch (Exception ex) { error = "Capteurs indisponibles : " + ex.Message; }
        var pawn = PawnInstalled();
        try
        {
            while (!stop.IsCancellationRequested)
            {
                SystemSnapshot snapshot;
                try { snapshot = Read(computer, pawn, error); }
                catch (Exception ex)
                {
                    // The fallback keeps host, OS and the PawnIO flag but reports zero uptime,
                    // null CPU, zero memory and empty lists, with the exception message as the
                    // error.
                    snapshot = new(DateTimeOffset.Now, Environment.MachineName, System.Runtime.InteropServices.RuntimeInformation.OSDescription, 0, pawn, ex.Message, null, new(0, 0, 0), [], []);
                }
                publish(snapshot);
                // Cancellation during the delay throws and ends the loop through the filtered
                // catch.
                await Task.Delay(1000, stop);
            }
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
        finally { computer.Close(); }
    }

    SystemSnapshot Read(Computer computer, bool pawn, string error)
    {
        var hardware = new List<HardwareReading>();
        // Each top-level item is followed by its sub-hardware, and Update refreshes the values
        // before they are read.
        foreach (var h in computer.Hardware.SelectMany(h => h.SubHardware.Prepend(h)))
        {
            h.Update();
            var type = h.HardwareType.ToString();
            hardware.Add(new(h.Identifier.ToString(), h.Name, type, h.Sensors.Select(s => new SensorReading(s.Identifier.ToString(), s.Name, s.SensorType.ToString(),
                ReadingRules.Normalize(type, s.SensorType.ToString(), s.Value, pawn),
                ReadingRules.Normalize(type, s.SensorType.ToString(), s.Min, pawn),
                ReadingRules.Normalize(type, s.SensorType.ToString(), s.Max, pawn), Unit(s.SensorType))).ToList()));
        }
        var memory = new Microsoft.VisualBasic.Devices.ComputerInfo();
        // used is total minus available, both in GiB.
        double total = memory.TotalPhysicalMemory / GiB, used = total - memory.AvailablePhysicalMemory / GiB;
        var volumes = DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed && d.IsReady)
            .Select(d => new VolumeReading(d.Name, d.VolumeLabel, d.TotalSize / GiB, (d.TotalSize - d.TotalFreeSpace) / GiB, d.TotalFreeSpace / GiB)).ToList();
        cpu ??= new("Processor", "% Processor Time", "_Total");
        // The uint cast keeps uptime positive after the signed tick count wraps at about 24.9
        // days. The memory percentage is 0 when total is 0.
        return new(DateTimeOffset.Now, Environment.MachineName, System.Runtime.InteropServices.RuntimeInformation.OSDescription,
            (uint)Environment.TickCount / 1000, pawn, error, cpu.NextValue(), new(used, total, total > 0 ? used / total * 100 : 0), hardware, volumes);
    }

    /// <summary>
    /// Treats the presence of the PawnIO service registry key as installed; any access error counts
    /// as not installed.
    /// </summary>
    static bool PawnInstalled()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\PawnIO");
            return key is not null;
        }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// Unlisted sensor types get an empty unit.
    /// </summary>
    static string Unit(SensorType type) => type switch
    {
        SensorType.Temperature => "°C",
        SensorType.Load or SensorType.Control or SensorType.Level => "%",
        SensorType.Clock => "MHz",
        SensorType.Power => "W",
        SensorType.Voltage => "V",
        SensorType.Fan => "RPM",
        SensorType.Data => "GB",
        SensorType.SmallData => "MB",
        SensorType.Throughput => "B/s",
        _ => "",
    };
}
