/*
 * Tests, needing no network, of the journal's hourly CSV files and in-memory export, the CSV
 * quoting, the rate computation, the sensor rules and the speed test's failure and cancel paths.
 * Each journal test gets a new temporary folder, and all readings share one probe and one local
 * day, so only the time of day differs. The speed test is given Server, an HttpMessageHandler that
 * answers every request through a delegate.
 */
using System.Net;
using System.Text;

namespace TorlaVio.Tests;

public class RuleTests
{
    static readonly ProbeReading Probe = new("10.77.1.1", "reponse", 1);
    static NetworkReading Reading(DateTimeOffset at) => new(at, "pc0", "pc0", 1, 2, Probe, Probe, Probe, [], true, "", "ok");
    static DateTimeOffset At(int hour, int minute) => new(new DateTime(2026, 3, 2, hour, minute, 0, DateTimeKind.Local));
    /// <summary>
    /// A path that does not exist yet and is new on each call, so the journal must create it and no
    /// test sees another's files.
    /// </summary>
    internal static string Folder() => Path.Combine(Path.GetTempPath(), "torlavio-" + Guid.NewGuid().ToString("N"));

    [Fact]
    public void Journal_WritesBomAndHeaderOnlyInANewFile_OneFilePerHour()
    {
        var folder = Folder();
        var journal = new NetworkJournal(folder);
        journal.Add(Reading(At(14, 10)));
        journal.Add(Reading(At(14, 59)));
        // 14:10 and 14:59 share the hour-14 file; the mark at exactly 15:00 opens a second file,
        // whose second line is the mark.
        journal.Mark(At(15, 0), "lag");
        var files = Directory.GetFiles(folder).OrderBy(f => f).ToArray();
        Assert.Equal(2, files.Length);
        Assert.EndsWith("-20260302-14.csv", files[0]);
        var first = File.ReadAllBytes(files[0]);
        Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, first.Take(3));
        // Appending the second reading wrote no second byte order mark and no second header.
        Assert.DoesNotContain('\uFEFF', Encoding.UTF8.GetString(first, 3, first.Length - 3));
        var lines = File.ReadAllLines(files[0]);
        Assert.Single(lines, l => l.Contains("Horodatage_ISO"));
        Assert.Equal(2, lines.Count(l => l.StartsWith("MESURE;")));
        Assert.StartsWith("ERREUR_REPEREE;", File.ReadAllLines(files[1])[1]);
    }

    [Fact]
    public void Journal_RecordingOffKeepsReadingsAndStillWritesMarks()
    {
        var folder = Folder();
        var journal = new NetworkJournal(folder);
        journal.SetRecording(false);
        journal.Add(Reading(At(9, 0)));
        // With recording off, Add writes nothing, yet the reading stays in memory for Export
        // below.
        Assert.False(Directory.Exists(folder));
        // A code of only whitespace falls back to the default label, and the mark is written even
        // with recording off.
        var mark = journal.Mark(At(9, 1), " \t\r\n");
        Assert.Equal("Erreur repérée", mark.Code);
        var written = File.ReadAllLines(Directory.GetFiles(folder).Single());
        Assert.Equal(2, written.Length);
        Assert.Contains("\"Erreur repérée\"", written[1]);
        Assert.Single(journal.Export().Split(["\r\n"], StringSplitOptions.RemoveEmptyEntries), l => l.StartsWith("MESURE;"));
    }

    [Fact]
    public void Journal_ReportsAFolderItCannotWrite()
    {
        // GetTempFileName creates a file, so this path cannot be used as a folder; Add reports the
        // failure in Error rather than throwing.
        var blocked = Path.GetTempFileName();
        var journal = new NetworkJournal(blocked);
        journal.Add(Reading(At(9, 0)));
        Assert.StartsWith("Journal non enregistré", journal.Error);
    }

    [Fact]
    public void Journal_TrimsOneHourBeforeTheNewestReadingAndExportsInTimeOrder()
    {
        var journal = new NetworkJournal(Folder());
        journal.Add(Reading(At(10, 0)));
        journal.Add(Reading(At(10, 2)));
        // Export sorts by time: the mark at 10:01, added last, sits between the two readings.
        journal.Mark(At(10, 1), "coupure");
        var rows = journal.Export().Split(["\r\n"], StringSplitOptions.RemoveEmptyEntries).Skip(1).Select(l => l.Split(';')[0]);
        Assert.Equal(["MESURE", "ERREUR_REPEREE", "MESURE"], rows);
        // Trimming keeps what is no older than an hour before the newest entry: 11:02 minus one
        // hour is 10:02, so the 10:00 reading and the 10:01 mark go, and the 10:02 reading, at the
        // limit, stays.
        journal.Add(Reading(At(11, 2)));
        var export = journal.Export();
        Assert.Equal(2, export.Split(["MESURE;"], StringSplitOptions.None).Length - 1);
        Assert.DoesNotContain("ERREUR_REPEREE", export);
    }

    /// <summary>
    /// Every value is quoted, inner quotes are doubled and a leading + gets an apostrophe; null
    /// gives an empty quoted field.
    /// </summary>
    [Theory]
    [InlineData(null, "\"\"")]
    [InlineData("a\"b", "\"a\"\"b\"")]
    [InlineData("+33", "\"'+33\"")]
    public void CsvText_QuotesAndGuardsFormulas(string? value, string expected) => Assert.Equal(expected, NetworkJournal.CsvText(value));

    [Fact]
    public void Rates_OnlyCompareTheSameAdapterOverASaneInterval()
    {
        var rates = new NetworkRates();
        Assert.Null(rates.Read("a", 0, 0, 100).D);
        // One second after the first read, 1,250,000 and 2,500,000 more bytes give 10 and 20 Mbps:
        // bytes times 8, over a million, per second.
        Assert.Equal((10, 20), rates.Read("a", 1_250_000, 2_500_000, 101));
        // A different adapter, a first counter that went back from 2,000,000 to 1,000,000, a
        // 17-second gap and a 0.05-second gap each give no rate.
        Assert.Null(rates.Read("b", 2_000_000, 3_000_000, 102).D);
        Assert.Null(rates.Read("b", 1_000_000, 3_000_000, 103).D);
        Assert.Null(rates.Read("b", 2_000_000, 4_000_000, 120).U);
        Assert.Null(rates.Read("b", 2_000_000, 4_000_000, 120.05).D);
        Assert.Null(rates.IntervalSeconds);
    }

    /// <summary>
    /// Non-finite loads are dropped; a 0 temperature is dropped when the fourth argument is true,
    /// and a 0 CPU power even when it is false.
    /// </summary>
    [Theory]
    [InlineData("Cpu", "Load", double.NaN, false, null)]
    [InlineData("Cpu", "Load", double.PositiveInfinity, false, null)]
    [InlineData("Storage", "Temperature", 0.0, true, null)]
    [InlineData("Storage", "Temperature", 38.0, false, 38.0)]
    [InlineData("Cpu", "Temperature", 0.0, true, null)]
    [InlineData("Cpu", "Power", 0.0, false, null)]
    [InlineData("Cpu", "Clock", 0.0, true, 0.0)]
    [InlineData("GpuNvidia", "Temperature", 0.0, false, 0.0)]
    public void Normalize_DropsImpossibleReadings(string type, string sensor, double value, bool pawn, double? expected) =>
        Assert.Equal(expected, ReadingRules.Normalize(type, sensor, value, pawn));

    sealed class Server(Func<HttpRequestMessage, CancellationToken, Task<HttpResponseMessage>> answer) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken stop) => answer(request, stop);
    }

    [Fact]
    public async Task SpeedTest_FailsOnAWrongLengthAndIsCancelledByItsToken()
    {
        var wrong = new InternetSpeedTest(_ => { }, new Server((_, _) => Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(new byte[10]) })));
        Assert.Equal("echec", (await wrong.RunAsync(CancellationToken.None)).Status);

        var answered = new TaskCompletionSource<bool>();
        var slow = new InternetSpeedTest(_ => { }, new Server(async (_, stop) => { answered.TrySetResult(true); await Task.Delay(Timeout.Infinite, stop); return null!; }));
        using var cancel = new CancellationTokenSource();
        var first = slow.RunAsync(cancel.Token);
        await answered.Task;
        // While the first run waits on the server, a second RunAsync returns null at once instead
        // of starting.
        Assert.Null(await slow.RunAsync(CancellationToken.None));
        cancel.Cancel();
        var result = await first;
        Assert.Equal("annule", result.Status);
        Assert.Null(result.DownloadMbps);
        Assert.False(slow.IsRunning);
    }
}
