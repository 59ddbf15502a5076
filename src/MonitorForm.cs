/*
 * Hosts one WebView2 page and links it both ways. The speed test and the network and system
 * monitors each get a callback that posts their reading to the page as {type, data} JSON, and page
 * messages reach Receive, which dispatches on their action field. Load creates the core, maps
 * wwwroot, hooks Receive and navigates, and only then starts the two monitor loops on the stop
 * token that FormClosed cancels.
 */
using System.Text;
using System.Text.Json;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace TorlaVio;

/// <summary>
/// The window: one WebView2 showing wwwroot/index.html, fed by the system and network monitors and
/// the speed test, and answering the page's messages.
/// </summary>
sealed class MonitorForm : Form
{
    /// <summary>
    /// Web defaults name properties in camelCase, which is what the page and the tests read, such
    /// as "type", "data" and "adapterId".
    /// </summary>
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    readonly WebView2 view = new() { Dock = DockStyle.Fill };
    readonly CancellationTokenSource stop = new();
    readonly NetworkJournal journal = new(Program.DataPath);
    readonly InternetSpeedTest speedTest;
    readonly NetworkMonitor network;
    readonly SystemMonitor system;
    /// <summary>
    /// A new source linked to stop is made for each test, so either "arreter" or closing the form
    /// cancels it; it is null before the first test, when "arreter" does nothing.
    /// </summary>
    CancellationTokenSource? test;

    public MonitorForm()
    {
        Text = "TORTELIN Moniteur";
        ClientSize = new(1100, 750);
        Controls.Add(view);
        speedTest = new(reading => Post("test", reading));
        network = new(journal, reading => Post("reseau", reading), () => speedTest.IsRunning);
        system = new(snapshot => Post("systeme", snapshot));
        Load += async (_, _) =>
        {
            await view.EnsureCoreWebView2Async();
            view.CoreWebView2!.SetVirtualHostNameToFolderMapping("moniteur.tortelin", Path.Combine(AppContext.BaseDirectory, "wwwroot"), CoreWebView2HostResourceAccessKind.Deny);
            view.CoreWebView2.WebMessageReceived += (_, e) => Receive(e.WebMessageAsJson);
            view.CoreWebView2.Navigate("https://moniteur.tortelin/index.html");
            _ = network.RunAsync(stop.Token);
            _ = system.RunAsync(stop.Token);
        };
        FormClosed += (_, _) => stop.Cancel();
    }

    /// <summary>Readings arrive on pool threads; the page is posted to on the UI thread.</summary>
    void Post(string type, object data)
    {
        var json = JsonSerializer.Serialize(new { type, data }, Json);
        // BeginInvoke returns without waiting; the ?. skips a post made before Load has created
        // the core.
        try { BeginInvoke((MethodInvoker)(() => view.CoreWebView2?.PostWebMessageAsJson(json))); }
        catch (InvalidOperationException) { } // the window is closed
    }

    void Receive(string json)
    {
        // Invalid JSON or a missing field throws here; an unknown action matches no case and is
        // ignored.
        using var document = JsonDocument.Parse(json);
        var message = document.RootElement;
        switch (message.GetProperty("action").GetString())
        {
            case "carte": network.Select(message.GetProperty("id").GetString() ?? "auto"); break;
            case "journal": journal.SetRecording(message.GetProperty("actif").GetBoolean()); break;
            case "repere": Post("repere", journal.Mark(DateTimeOffset.Now, message.GetProperty("code").GetString() ?? "")); break;
            case "historique": Post("historique", journal.History()); break;
            case "exporter": Export(); break;
            case "test":
                // A second "test" while one runs is ignored, so only one test runs at a time.
                if (!speedTest.IsRunning)
                {
                    test = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
                    _ = speedTest.RunAsync(test.Token);
                }
                break;
            case "arreter": test?.Cancel(); break;
        }
    }

    void Export()
    {
        using var dialog = new SaveFileDialog { Filter = "Fichier CSV (*.csv)|*.csv", FileName = $"TORTELIN-reseau-{DateTime.Now:yyyyMMdd-HHmmss}.csv" };
        // UTF8Encoding(true) puts a byte order mark before the CSV text.
        if (dialog.ShowDialog(this) == DialogResult.OK)
            File.WriteAllText(dialog.FileName, journal.Export(), new UTF8Encoding(true));
    }
}
