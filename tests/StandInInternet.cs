/*
 * Integration tests that need the network set up by stubs/internet.sh. Require fails unless all
 * five of its variables are set, and both this class's constructor and the Window fixture call it.
 * The monitor test runs a NetworkMonitor on its own and waits for answered probes, and the speed
 * test runs InternetSpeedTest with only its callback.
 */
namespace TorlaVio.Tests;

static class StandInInternet
{
    /// <summary>The code names public targets and a public server: no test runs outside stubs/internet.sh.</summary>
    internal static void Require()
    {
        // Only presence is checked: a variable set to an empty string passes.
        foreach (var setting in new[] { "MONITEUR_CIBLE_A", "MONITEUR_CIBLE_B", "MONITEUR_CIBLE_A6", "MONITEUR_CIBLE_B6", "MONITEUR_SERVEUR_MESURE" })
            Assert.False(Environment.GetEnvironmentVariable(setting) is null, setting + " : lancer les tests dans stubs/internet.sh");
    }
}

/// <summary>The network monitor and the speed test as the program makes them, against stubs/internet.sh.</summary>
public class StandInInternetTests
{
    public StandInInternetTests() => StandInInternet.Require();

    [Fact]
    public async Task NetworkMonitor_FollowsTheRouteToTheVethAndProbesAnswer()
    {
        var readings = new List<NetworkReading>();
        var monitor = new NetworkMonitor(new NetworkJournal(RuleTests.Folder()), r => { lock (readings) readings.Add(r); }, () => false);
        using var stop = new CancellationTokenSource();
        var run = monitor.RunAsync(stop.Token);
        NetworkReading[] Seen() { lock (readings) return readings.ToArray(); }
        // Waits up to 30 seconds for one reading in which all three probes answered with a
        // round-trip time.
        Window.Until(() => Seen().Any(r => new[] { r.InternetA, r.InternetB, r.Gateway }.All(p => p.Status == "reponse" && p.RttMs is not null)));
        var veth = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces().Single(n => n.Name != "lo");
        Assert.All(Seen(), r => Assert.Equal(veth.Id, r.AdapterId));
        // The first reading has no earlier counters to compare, so only later ones carry rates.
        Assert.Null(Seen()[0].RxMbps);
        Assert.All(Seen().Skip(1), r => Assert.NotNull(r.RxMbps));
        Assert.All(Seen().Skip(1), r => Assert.NotNull(r.TxMbps));
        monitor.Select("carte-inexistante");
        Window.Until(() => Seen().Last().AdapterName == "Carte sélectionnée absente");
        stop.Cancel();
        await run;
    }

    [Fact]
    public async Task SpeedTest_MeasuresBothWaysAgainstTheServer()
    {
        var result = await new InternetSpeedTest(_ => { }).RunAsync(CancellationToken.None);
        Assert.Equal("termine", result.Status);
        Assert.True(result.DownloadMbps > 0 && result.UploadMbps > 0);
        Assert.True(result.ReceivedBytes > 0 && result.SentBytes > 0);
    }
}
