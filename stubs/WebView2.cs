// Stand-in for the WebView2 control, whose renderer does not run here: only the members MonitorForm
// calls, under their real names. It shows the last message of each type posted to it in a read-only
// text box and writes each one as a line on standard output; each line read from standard input is
// raised as WebMessageReceived on the UI thread, as the page would send it.
using System.Text.Json;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : TextBox
    {
        public WebView2() { Multiline = true; ReadOnly = true; ScrollBars = ScrollBars.Vertical; }
        public CoreWebView2? CoreWebView2 { get; private set; }
        public Task EnsureCoreWebView2Async() { CoreWebView2 ??= new CoreWebView2(this); return Task.CompletedTask; }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }

    public class CoreWebView2WebMessageReceivedEventArgs(string json) : EventArgs
    {
        public string WebMessageAsJson => json;
    }

    public class CoreWebView2
    {
        readonly WinForms.WebView2 control;
        readonly Dictionary<string, string> folders = new(StringComparer.OrdinalIgnoreCase);
        readonly SortedDictionary<string, string> shown = [];
        internal CoreWebView2(WinForms.WebView2 control) => this.control = control;

        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;

        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind) => folders[hostName] = folderPath;

        public void Navigate(string uri)
        {
            var page = new Uri(uri);
            if (!folders.TryGetValue(page.Host, out var folder) || !File.Exists(Path.Combine(folder, page.AbsolutePath.TrimStart('/'))))
                throw new FileNotFoundException("Page absente du dossier associé : " + uri);
            new Thread(() =>
            {
                while (Console.In.ReadLine() is { } line)
                    if (line.Trim().Length > 0)
                        control.BeginInvoke((MethodInvoker)(() => WebMessageReceived?.Invoke(this, new(line))));
            }) { IsBackground = true }.Start();
        }

        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            Console.Out.WriteLine(webMessageAsJson);
            using var message = JsonDocument.Parse(webMessageAsJson);
            // Each type keeps its last message, cut short so a long history stays readable.
            shown[message.RootElement.GetProperty("type").GetString() ?? ""] = webMessageAsJson.Length > 1500 ? webMessageAsJson.Substring(0, 1500) + "…" : webMessageAsJson;
            control.Text = string.Join(Environment.NewLine + Environment.NewLine, shown.Values);
        }
    }
}
