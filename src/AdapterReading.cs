namespace TorlaVio;

/// <summary>
/// One adapter, identified by its id and display name.
/// </summary>
public record AdapterReading(string Id, string Name);
