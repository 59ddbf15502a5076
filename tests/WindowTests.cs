/*
 * Window, a class fixture, runs the real MonitorForm on its own STA thread and swaps the console.
 * Standard input becomes a queue from which the WebView2 control under stubs reads page messages,
 * and standard output a synchronized buffer to which it writes each posted JSON message. Ask feeds
 * the queue and polls the buffer until a message of the wanted type appears after its own send.
 * WindowTests share one window, so the monitors keep posting between tests, and journal state
 * carries over from test to test.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Windows.Forms;

namespace TorlaVio.Tests;

/// <summary>
/// The window as Program.Main opens it, under Xvfb, inside stubs/internet.sh: the page's part is
/// played through the WebView2 stand-in's standard input and output.
/// </summary>
public sealed class Window : IDisposable
{
    /// <summary>
    /// Take blocks until a line is added, and the queue is never completed, so the reader thread
    /// waits here for the whole run.
    /// </summary>
    readonly BlockingCollection<string> page = [];
    readonly StringWriter posted = new();
    readonly TextWriter output;
    internal readonly string Data = RuleTests.Folder();
    internal MonitorForm Form = null!;

    public Window()
    {
        StandInInternet.Require();
        // The user's own data folder is left alone.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Data);
        Console.SetIn(new Lines(page));
        Console.SetOut(output = TextWriter.Synchronized(posted));
        var loaded = new ManualResetEventSlim();
        // The form is made and run on this thread so it owns the window handle; tests reach it
        // through Invoke, and WinForms and the save dialog need an STA thread.
        var ui = new Thread(() =>
        {
            Form = new MonitorForm();
            Form.Shown += (_, _) => loaded.Set();
            Application.Run(Form);
        });
        ui.SetApartmentState(ApartmentState.STA);
        ui.IsBackground = true;
        ui.Start();
        Assert.True(loaded.Wait(TimeSpan.FromSeconds(30)));
    }

    /// <summary>Sends page messages, one a line, then waits for the first message of that type posted after it that matches.</summary>
    internal JsonElement Ask(string? message, string type, Func<JsonElement, bool>? match = null)
    {
        // The length is taken before sending, so replies to earlier messages cannot match.
        var start = Posted().Length;
        // Each line is one page message; null sends nothing and only waits for the next post of
        // that type.
        foreach (var line in message?.Split('\n') ?? []) page.Add(line);
        JsonElement[] found = [];
        Until(() => (found = Posted().Skip(start).Select(l => JsonDocument.Parse(l).RootElement).Where(m => m.GetProperty("type").GetString() == type)
            .Select(m => m.GetProperty("data")).Where(match ?? (_ => true)).Take(1).ToArray()).Length > 0);
        return found[0];
    }

    internal string[] Posted() => Written().Split(['\n'], StringSplitOptions.RemoveEmptyEntries).Where(l => l.StartsWith("{")).ToArray();

    /// <summary>
    /// TextWriter.Synchronized locks the wrapper for each write, so locking output keeps ToString
    /// from reading the buffer mid-write.
    /// </summary>
    string Written() { lock (output) return posted.ToString(); }

    internal static void Until(Func<bool> done)
    {
        // Polls every 100 ms and fails the test after 30 seconds.
        for (var clock = Stopwatch.StartNew(); !done(); Thread.Sleep(100))
            Assert.True(clock.Elapsed < TimeSpan.FromSeconds(30), "Délai dépassé");
    }

    /// <summary>
    /// Closing on the UI thread raises FormClosed, which cancels the monitors, and ends
    /// Application.Run.
    /// </summary>
    public void Dispose() => Form.Invoke((MethodInvoker)Form.Close);

    sealed class Lines(BlockingCollection<string> lines) : TextReader
    {
        public override string ReadLine() => lines.Take();
    }
}

public class WindowTests(Window window) : IClassFixture<Window>
{
    static string Text(JsonElement data, string name) => data.GetProperty(name).ToString();

    [Fact]
    public void Start_OpensTheWindowAndLogsErrorsInTheDataFolder()
    {
        Assert.Equal("TORTELIN Moniteur", window.Form.Text);
        Program.Log("essai du journal d'erreurs");
        Assert.Contains("essai du journal d'erreurs", File.ReadAllText(Path.Combine(window.Data, "TORTELIN", "Moniteur", "erreurs.log")));
    }

    [Fact]
    public void SystemPanel_ReceivesSnapshotsWithTheCpuSensors()
    {
        var snapshot = window.Ask(null, "systeme", s => s.GetProperty("hardware").GetArrayLength() > 0);
        Assert.Equal(Environment.MachineName, Text(snapshot, "machine"));
        Assert.True(snapshot.GetProperty("memory").GetProperty("totalGiB").GetDouble() > 0);
        Assert.Contains(snapshot.GetProperty("hardware")[0].GetProperty("sensors").EnumerateArray(), s => Text(s, "name") == "CPU Total" && Text(s, "unit") == "%");
    }

    [Fact]
    public void NetworkPanel_ReceivesReadings()
    {
        var reading = window.Ask(null, "reseau");
        Assert.Equal(3, new[] { "internetA", "internetB", "gateway" }.Count(p => reading.TryGetProperty(p, out _)));
        Assert.NotEmpty(reading.GetProperty("adapters").EnumerateArray());
    }

    [Fact]
    public void AdapterChoice_FollowsTheSelectedIdOrAuto()
    {
        var veth = NetworkInterface.GetAllNetworkInterfaces().Single(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback).Id;
        // An unknown id yields the absent-adapter label; the veth's id selects it; auto also lands
        // on it, as the only non-loopback interface.
        window.Ask("{\"action\":\"carte\",\"id\":\"absente\"}", "reseau", r => Text(r, "adapterName") == "Carte sélectionnée absente");
        window.Ask($"{{\"action\":\"carte\",\"id\":\"{veth}\"}}", "reseau", r => Text(r, "adapterId") == veth);
        window.Ask("{\"action\":\"carte\",\"id\":\"auto\"}", "reseau", r => Text(r, "adapterId") == veth);
    }

    [Fact]
    public void Journal_RecordingIsSetFromThePageAndWritesHourlyFiles()
    {
        var off = window.Ask("{\"action\":\"journal\",\"actif\":false}", "reseau", r => !r.GetProperty("recording").GetBoolean());
        // logError is null, so no write error was reported.
        Assert.Equal(JsonValueKind.Null, off.GetProperty("logError").ValueKind);
        window.Ask("{\"action\":\"journal\",\"actif\":true}", "reseau", r => r.GetProperty("recording").GetBoolean());
        Assert.NotEmpty(Directory.GetFiles(Path.Combine(window.Data, "TORTELIN", "Moniteur"), "TORTELIN-reseau-*.csv"));
    }

    [Fact]
    public void FlaggedError_ComesBackWithItsCodeOrTheDefaultLabel()
    {
        Assert.Equal("perte de paquets", Text(window.Ask("{\"action\":\"repere\",\"code\":\"perte de paquets\"}", "repere"), "code"));
        Assert.Equal("Erreur repérée", Text(window.Ask("{\"action\":\"repere\",\"code\":\"\"}", "repere"), "code"));
    }

    [Fact]
    public void History_IsPostedWhenThePageAsks()
    {
        // Waiting for a network reading first ensures the history holds at least one sample.
        window.Ask(null, "reseau");
        var history = window.Ask("{\"action\":\"historique\"}", "historique");
        Assert.NotEmpty(history.GetProperty("samples").EnumerateArray());
        Assert.Equal(JsonValueKind.Array, history.GetProperty("markers").ValueKind);
    }

    [Fact]
    public void SpeedTest_StartsOnceFromThePageAndStops()
    {
        // The three lines arrive together: the second "test" is ignored while the first runs, so
        // exactly one "preparation" is posted, and "arreter" ends the run as "annule".
        var stopped = window.Ask("{\"action\":\"test\"}\n{\"action\":\"test\"}\n{\"action\":\"arreter\"}", "test", t => Text(t, "status") is "annule" or "termine");
        Assert.Equal("annule", Text(stopped, "status"));
        Assert.Single(window.Posted(), l => l.Contains("\"status\":\"preparation\""));
        window.Ask("{\"action\":\"test\"}", "test", t => Text(t, "status") == "termine");
        Assert.Contains(window.Posted(), l => l.Contains("\"lineTestActive\":true"));
    }

    [Fact]
    public void Export_WritesTheJournalToTheFileChosenInTheSaveDialog()
    {
        window.Ask("{\"action\":\"repere\",\"code\":\"avant export\"}", "repere");
        var file = Path.Combine(window.Data, "export.csv");
        // The dialog is modal on the UI thread; Ask only waits for a later network post, and the
        // dialog is then found by polling OpenForms through Invoke.
        window.Ask("{\"action\":\"exporter\"}", "reseau");
        Form Dialog() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != window.Form);
        Window.Until(() => (bool)window.Form.Invoke((Func<bool>)(() => Dialog() is not null)));
        window.Form.Invoke((MethodInvoker)(() =>
        {
            // The file name goes into the focused combo box and Save is clicked, as a user would.
            Dialog().Controls.OfType<ComboBox>().Single(c => c.Focused).Text = file;
            Dialog().Controls.OfType<Button>().Single(b => b.Text == "Save").PerformClick();
        }));
        Window.Until(() => File.Exists(file) && File.ReadAllText(file).Contains("\"avant export\""));
        Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, File.ReadAllBytes(file).Take(3));
    }
}
