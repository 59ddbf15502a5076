using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace TorlaVio;

/// <summary>
/// Connectivity measured from the adapter the PC is using, and not affected
/// when the machine also carries other network cards (VPN, container bridges).
/// </summary>
sealed class NetworkMonitor(
    NetworkJournal journal,
    Action<NetworkReading> publish,
    Func<bool>? lineTestActive = null)
{
    // Probe results belong to the sampling cycle but must not hold it up:
    // they are taken in their own loop, every 2 s with a 1.2 s timeout.
    record Route(NetworkInterface Adapter, bool V6);
    record ProbeBatch(
        DateTimeOffset Timestamp, double AtSeconds,
        string? AdapterId, string? AdapterName,
        ProbeReading ProbeA, ProbeReading ProbeB, ProbeReading Gateway);

    // Waiting: nothing measured yet.
    static readonly ProbeReading Waiting = new("", "en_attente", null);

    [DllImport("iphlpapi.dll")]
    // The address is passed as a raw sockaddr buffer built in BestRoute.
    static extern uint GetBestInterfaceEx(
        [In] byte[] address, out uint index);

    readonly NetworkRates rates = new();
    readonly NetworkJournal journal = journal;
    readonly Stopwatch clock = Stopwatch.StartNew();

    // Set by the UI while the operator watches; read once per sampling cycle.
    string selected = "auto";
    public void Select(string id) => Volatile.Write(ref selected, id);

    // Well-known public addresses of each family, one packet out and one
    // matching answer back every two seconds: a cheap signal that the
    // internet is actually answering.
    static readonly IPAddress V4A = IPAddress.Parse(Environment.GetEnvironmentVariable("MONITEUR_CIBLE_A") ?? "1.1.1.1");
    static readonly IPAddress V4B = IPAddress.Parse(Environment.GetEnvironmentVariable("MONITEUR_CIBLE_B") ?? "8.8.8.8");
    static readonly IPAddress V6A = IPAddress.Parse(Environment.GetEnvironmentVariable("MONITEUR_CIBLE_A6") ?? "2606:4700:4700::1111");
    static readonly IPAddress V6B = IPAddress.Parse(Environment.GetEnvironmentVariable("MONITEUR_CIBLE_B6") ?? "2001:4860:4860::8888");

    ProbeBatch? lastProbes;

    /// <summary>
    /// Both loops share the token; each stops only on cancellation, since errors within a cycle
    /// become readings.
    /// </summary>
    public Task RunAsync(CancellationToken stop) => Task.WhenAll(
        SampleLoop(stop), ProbeLoop(stop));

    /// <summary>
    /// Loopback is excluded because it never carries Internet traffic and would only clutter the
    /// adapter list.
    /// </summary>
    static NetworkInterface[] Adapters() => NetworkInterface.GetAllNetworkInterfaces()
        .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
        .ToArray();

    async Task SampleLoop(CancellationToken stop)
    {
        try
        {
            while (!stop.IsCancellationRequested)
            {
                var cycleStart = clock.Elapsed;
                try
                {
                    var all = Adapters();
                    // Windows itself answers which adapter carries the route
                    // toward this target.
                    var route = BestRoute(all, V4A)
                             ?? BestRoute(all, V6A);
                    // "auto" is an explicit choice — it follows the kernel's
                    // route, not a blank state.
                    var choice = Volatile.Read(ref selected);
                    // A specific id is searched for among all non-loopback adapters, whether up or
                    // not; if none matches, chosen is null and the reading is reported as absent.
                    var chosen = choice == "auto"
                        ? route?.Adapter
                        : all.FirstOrDefault(n => n.Id == choice);
                    // The choice can outlive its adapter (unplugged, renamed):
                    // it is then reported as absent.
                    var up = chosen is { OperationalStatus: OperationalStatus.Up };
                    double? receiveRate = null;
                    double? sendRate = null;
                    long? received = null;
                    long? sent = null;
                    var reason = up
                        ? "Trafic utilisé sur la carte, toutes applications et réseau local compris"
                        : "Carte déconnectée ou route Internet absente";
                    if (up)
                    {
                        var stats = chosen!.GetIPv4Statistics();
                        received = stats.BytesReceived;
                        sent = stats.BytesSent;
                        (receiveRate, sendRate) = rates.Read(chosen.Id, received.Value, sent.Value, clock.Elapsed.TotalSeconds);
                        // A null rate with the adapter up means there is no prior sample for this
                        // adapter, or its counters went backwards.
                        if (receiveRate is null)
                            reason = "Initialisation du débit · première mesure ou compteurs réinitialisés";
                    }
                    else
                    {
                        // The baseline is dropped with the adapter.
                        rates.Read(null, 0, 0, clock.Elapsed.TotalSeconds);
                    }

                    // Probe results older than 6 s are not shown; they are
                    // then reported as pending.
                    var fresh = Volatile.Read(ref lastProbes);
                    // The batch age is measured on the monotonic stopwatch, so wall-clock changes
                    // cannot make old probes look fresh; with probes every 2 s, about three missed
                    // cycles clear them.
                    if (fresh != null &&
                        clock.Elapsed.TotalSeconds - fresh.AtSeconds > 6)
                        fresh = null;

                    var reading = new NetworkReading(
                        DateTimeOffset.Now,
                        chosen?.Id,
                        chosen?.Name ?? (choice == "auto" ? "Aucune route active" : "Carte sélectionnée absente"),
                        receiveRate, sendRate,
                        fresh?.ProbeA ?? Waiting, fresh?.ProbeB ?? Waiting, fresh?.Gateway ?? Waiting,
                        all.Select(a => new AdapterReading(a.Id,
                            a.Name + (a.OperationalStatus == OperationalStatus.Up ? "" : " · déconnectée"))).ToList(),
                        journal.Recording, journal.Error,
                        reason, fresh?.Timestamp, fresh?.AdapterId, fresh?.AdapterName,
                        rates.IntervalSeconds,
                        received, sent,
                        LineTestActive: lineTestActive?.Invoke() ?? false);
                    journal.Add(reading);
                    // The copy takes the journal error after Add, so a failure while writing this
                    // very reading is shown with it.
                    publish(reading with { LogError = journal.Error });
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // The failure path also drops the rate baseline, so the next good read starts
                    // a fresh interval instead of averaging across the gap.
                    rates.Read(null, 0, 0, clock.Elapsed.TotalSeconds);
                    var blank = new ProbeReading("", "indisponible", null);
                    var reading = new NetworkReading(
                        DateTimeOffset.Now, null, "Lecture indisponible",
                        null, null, blank, blank, blank,
                        new List<AdapterReading>(),
                        journal.Recording, journal.Error, ex.Message);
                    journal.Add(reading);
                    publish(reading with { LogError = journal.Error });
                }
                var spent = clock.Elapsed - cycleStart;
                // The wait subtracts the time this cycle took, so readings stay close to one per
                // second; a cycle over 975 ms still waits 25 ms rather than spinning.
                await Task.Delay(TimeSpan.FromMilliseconds(Math.Max(25, 1000 - spent.TotalMilliseconds)), stop);
            }
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
    }

    async Task ProbeLoop(CancellationToken stop)
    {
        try
        {
            while (!stop.IsCancellationRequested)
            {
                var cycleStart = clock.Elapsed;
                try
                {
                    // Probes follow the kernel's route, whichever adapter the
                    // operator is watching.
                    var route = BestRoute(Adapters(), V4A) ?? BestRoute(Adapters(), V6A);
                    // Target and comparison use the same family as the route found, so both probes
                    // leave through that route.
                    var probeTarget = route?.V6 == true ? V6A : V4A;
                    var comparison = route?.V6 == true ? V6B : V4B;
                    IPAddress? gateway = null;
                    try
                    {
                        // Only a gateway of the probe family is kept, and unspecified addresses
                        // are skipped because they cannot be pinged.
                        gateway = route?.Adapter.GetIPProperties().GatewayAddresses
                            .Select(g => g.Address)
                            .FirstOrDefault(ip => ip.AddressFamily == probeTarget.AddressFamily
                                && !ip.Equals(IPAddress.Any) && !ip.Equals(IPAddress.IPv6Any));
                    }
                    catch (NetworkInformationException) { }

                    var probeAt = DateTimeOffset.Now;
                    var probes = await Task.WhenAll(
                        Probe(probeTarget, route is not null, stop),
                        Probe(comparison, route is not null, stop),
                        Probe(gateway, route is not null, stop));
                    // The batch is replaced as one object, so the sampling loop never sees probe
                    // results from two different rounds.
                    Volatile.Write(ref lastProbes, new ProbeBatch(
                        probeAt, clock.Elapsed.TotalSeconds, route?.Adapter.Id, route?.Adapter.Name,
                        probes[0], probes[1], probes[2]));
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    var dead = new ProbeReading("", "indisponible", null);
                    Volatile.Write(ref lastProbes, new ProbeBatch(DateTimeOffset.Now, clock.Elapsed.TotalSeconds, null, null, dead, dead, dead));
                }
                var spent = clock.Elapsed - cycleStart;
                // Same pacing as sampling: a probe round that reaches its 1.2 s timeout still
                // starts the next round about 2 s after the previous one began.
                await Task.Delay(TimeSpan.FromMilliseconds(Math.Max(25, 2000 - spent.TotalMilliseconds)), stop);
            }
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
    }

    static async Task<ProbeReading> Probe(IPAddress? target, bool route, CancellationToken stop)
    {
        // Without a route or a gateway, no packet is sent, and the result is reported as
        // "sans_route" rather than as a timeout.
        if (!route || target is null)
            return new ProbeReading(target?.ToString() ?? "", "sans_route", null);
        try
        {
            using var ping = new Ping();
            // The 1.2 s timeout keeps the three parallel probes well inside the 2 s round.
            var reply = await ping.SendPingAsync(target, 1200, new byte[32]);
            return new ProbeReading(target.ToString(),
                reply.Status == IPStatus.Success ? "reponse" : "sans_reponse",
                reply.Status == IPStatus.Success ? reply.RoundtripTime : null);
        }
        catch (Exception ex) when (ex is PingException or SocketException or InvalidOperationException)
        {
            return new ProbeReading(target.ToString(), "indisponible", null);
        }
    }

    /// <summary>
    /// The kernel's own next-hop decision for a target: the interface that a
    /// real packet to it would leave through.
    /// </summary>
    static Route? BestRoute(NetworkInterface[] all, IPAddress target)
    {
        var v6 = target.AddressFamily == AddressFamily.InterNetworkV6;
        // A raw sockaddr buffer: family first, then the address
        // (sockaddr_in for IPv4, sockaddr_in6 for IPv6).
        var raw = new byte[v6 ? 28 : 16];
        // The family field is written in machine byte order, as the native sockaddr layout
        // expects: 2 for IPv4, 23 for IPv6 on Windows.
        BitConverter.GetBytes((ushort)(v6 ? AddressFamily.InterNetworkV6 : AddressFamily.InterNetwork)).CopyTo(raw, 0);
        // The address starts after family and port (offset 4) for IPv4, and after family, port and
        // flow info (offset 8) for IPv6; the rest of the buffer stays zero.
        target.GetAddressBytes().CopyTo(raw, v6 ? 8 : 4);
        // A non-zero result means no route for this family, so the caller falls back to the other
        // family or to null.
        if (GetBestInterfaceEx(raw, out var kernelIndex) != 0)
            return null;
        foreach (var adapter in all.Where(a => a.OperationalStatus == OperationalStatus.Up))
        {
            try
            {
                var props = adapter.GetIPProperties();
                // The kernel index is compared against the index of the same family, since an
                // adapter can carry different IPv4 and IPv6 indexes.
                var index = v6 ? props.GetIPv6Properties()?.Index : props.GetIPv4Properties()?.Index;
                if (index == kernelIndex)
                    return new Route(adapter, v6);
            }
            catch (NetworkInformationException) { }
        }
        return null;
    }
}
