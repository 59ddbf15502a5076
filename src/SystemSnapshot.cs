using System;
using System.Collections.Generic;

namespace TorlaVio;

/// <summary>One mounted volume.</summary>
public record VolumeReading(
    string Name,
    string Label,
    double TotalGiB,
    double UsedGiB,
    double FreeGiB);

/// <summary>Memory usage, percent plus the GiB breakdown.</summary>
public record MemoryReading(double UsedGiB, double TotalGiB, double Load);

/// <summary>
/// The unified snapshot shape shared by every monitor.
/// </summary>
public record SystemSnapshot(
    DateTimeOffset Timestamp,
    string Machine,
    string Os,
    long UptimeSeconds,
    bool PawnInstalled,
    string Error,
    double? CpuFallback,
    MemoryReading Memory,
    List<HardwareReading> Hardware,
    List<VolumeReading> Volumes);
