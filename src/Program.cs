/*
 * Converts cumulative received and sent byte counters into megabit-per-second rates, giving nulls
 * whenever a sample cannot be compared with the previous one. The program creates its data folder,
 * enables visual styles, routes exceptions to a log file, and runs the monitor form.
 */
using System.Windows.Forms;
namespace TorlaVio;
public sealed class NetworkRates
{
 string? previousId;
 long received, sent;
 double seconds;
 public double? IntervalSeconds { get; private set; }

 public (double? D, double? U) Read(string? id, long rx, long tx, double now)
 {
  var interval = now - seconds;
  // A rate is only computed for the same non-null id, a gap of 0.1 to 10 seconds, and counters
  // that are non-negative and have not gone down. The first call fails this because previousId
  // starts null.
  var comparable = id is not null && id == previousId && interval is >= .1 and <= 10 && rx >= 0 && tx >= 0 && received >= 0 && sent >= 0 && rx >= received && tx >= sent && !double.IsNaN(now) && !double.IsInfinity(now);
  IntervalSeconds = comparable ? interval : null;
  // For example, 1,250,000 more bytes over 1 second is 10 Mbit/s.
  var result = comparable ? ((double?)(rx - received) * 8 / interval / 1000000, (double?)(tx - sent) * 8 / interval / 1000000) : ((double?)null, (double?)null);
  // The state updates even when no rate was computed, so the next call compares against this
  // sample.
  previousId = id; received = rx; sent = tx; seconds = now;
  return result;
 }
}
internal static class Program
{
 internal static readonly string DataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TORTELIN", "Moniteur");

 [STAThread]
 static void Main()
 {
  Directory.CreateDirectory(DataPath);
  ApplicationConfiguration.Initialize();
  Application.ThreadException += (_, e) => ShowError(e.Exception);
  // Unhandled exceptions are only logged, with no message box.
  AppDomain.CurrentDomain.UnhandledException += (_, e) => Log(e.ExceptionObject.ToString() ?? "Erreur inconnue");
  try { Application.Run(new MonitorForm()); }
  catch (Exception ex) { ShowError(ex); }
 }
 internal static void Log(string value)
 {
  // Write failures are swallowed so that logging itself never throws.
  try { File.AppendAllText(Path.Combine(DataPath, "erreurs.log"), DateTimeOffset.Now + " " + value + Environment.NewLine); } catch { }
 }
 static void ShowError(Exception e) { Log(e.ToString()); MessageBox.Show("TORTELIN Moniteur a rencontré une erreur.\n\n" + e.Message + "\n\nDétail : " + Path.Combine(DataPath, "erreurs.log"), "TORTELIN Moniteur", MessageBoxButtons.OK, MessageBoxIcon.Error); }
}
/// <summary>What the SDK generates for .NET 6 and later, written out for net48.</summary>
internal static class ApplicationConfiguration
{
 internal static void Initialize() { Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false); }
}
