// Stand-in for LibreHardwareMonitorLib, which is not served here and whose sensors are devices: only
// the members SystemMonitor calls, under the library's names. It reads what this machine shows: the
// CPU's name and total load from /proc, and the temperatures in /sys/class/hwmon where there are any.
namespace LibreHardwareMonitor.Hardware;

public enum HardwareType { Cpu }
public enum SensorType { Voltage, Clock, Temperature, Load, Fan, Control, Level, Power, Data, SmallData, Throughput }

public interface ISensor
{
    string Identifier { get; }
    string Name { get; }
    SensorType SensorType { get; }
    float? Value { get; }
    float? Min { get; }
    float? Max { get; }
}

public interface IHardware
{
    string Identifier { get; }
    string Name { get; }
    HardwareType HardwareType { get; }
    ISensor[] Sensors { get; }
    IHardware[] SubHardware { get; }
    void Update();
}

public class Computer
{
    public bool IsCpuEnabled { get; set; }
    public bool IsGpuEnabled { get; set; }
    public bool IsMotherboardEnabled { get; set; }
    public bool IsStorageEnabled { get; set; }
    public IList<IHardware> Hardware { get; } = new List<IHardware>();
    /// <summary>
    /// Only the processor is added, whatever the GPU, motherboard and storage flags say;
    /// LibreHardwareMonitor's Open also adds those devices when their flags are set.
    /// </summary>
    public void Open() { if (IsCpuEnabled) Hardware.Add(new Processor()); }
    public void Close() => Hardware.Clear();
}

sealed class Sensor(string identifier, string name, SensorType type) : ISensor
{
    public string Identifier => identifier;
    public string Name => name;
    public SensorType SensorType => type;
    public float? Value { get; private set; }
    public float? Min { get; private set; }
    public float? Max { get; private set; }
    public void Set(float? value)
    {
        Value = value;
        if (value is null) return;
        if (Min is null || value < Min) Min = value;
        if (Max is null || value > Max) Max = value;
    }
}

sealed class Processor : IHardware
{
    readonly Sensor total = new("/cpu/0/load/0", "CPU Total", SensorType.Load);
    readonly List<(Sensor Sensor, string File)> temperatures = [];
    long idle, busy;

    public Processor()
    {
        Name = File.ReadLines("/proc/cpuinfo").Select(l => l.Split(':')).FirstOrDefault(p => p[0].Trim() == "model name")?[1].Trim() ?? "CPU";
        var inputs = Directory.Exists("/sys/class/hwmon") ? Directory.GetDirectories("/sys/class/hwmon").SelectMany(d => Directory.GetFiles(d, "temp*_input")) : [];
        foreach (var input in inputs)
        {
            var label = input.Replace("_input", "_label");
            var chip = Path.Combine(Path.GetDirectoryName(input)!, "name");
            var name = File.Exists(label) ? File.ReadAllText(label).Trim() : (File.Exists(chip) ? File.ReadAllText(chip).Trim() + " " : "") + Path.GetFileName(input).Replace("_input", "");
            temperatures.Add((new($"/cpu/0/temperature/{temperatures.Count}", name, SensorType.Temperature), input));
        }
        Sensors = [total, .. temperatures.Select(t => t.Sensor)];
    }

    public string Identifier => "/cpu/0";
    public string Name { get; }
    public HardwareType HardwareType => HardwareType.Cpu;
    public ISensor[] Sensors { get; }
    public IHardware[] SubHardware => [];

    public void Update()
    {
        // The first line of /proc/stat: user nice system idle iowait irq softirq steal, in ticks.
        var ticks = File.ReadLines("/proc/stat").First().Split([' '], StringSplitOptions.RemoveEmptyEntries).Skip(1).Take(8).Select(long.Parse).ToArray();
        long nowIdle = ticks[3] + ticks[4], nowBusy = ticks.Sum() - nowIdle;
        if (idle + busy > 0 && nowIdle + nowBusy > idle + busy)
            total.Set(100f * (nowBusy - busy) / (nowBusy - busy + nowIdle - idle));
        (idle, busy) = (nowIdle, nowBusy);
        foreach (var (sensor, file) in temperatures)
        {
            try { sensor.Set(float.Parse(File.ReadAllText(file).Trim()) / 1000); }
            catch (Exception ex) when (ex is IOException or FormatException) { sensor.Set(null); }
        }
    }
}
