namespace TorlaVio;

/// <summary>
/// One latency probe's reachability sample.
/// </summary>
public record ProbeReading(string Target, string Status, double? RttMs);
