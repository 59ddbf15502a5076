/*
 * Measures HTTP download and upload throughput against a speed-test server. It publishes progress
 * readings through a callback while running and returns a final reading. RunAsync lets only one
 * run proceed at a time. It warms the connection, downloads fixed-size chunks until a byte target
 * or time budget is reached, then posts random payloads the same way. Each phase has its own
 * 10-second timeout nested inside a 30-second overall timeout. The local Report and Terminal
 * helpers copy the shared counters and rates into SpeedTestReading records.
 */
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;

namespace TorlaVio;

public record SpeedTestReading(DateTimeOffset Timestamp, string Status, double? DownloadMbps, double? UploadMbps, long ReceivedBytes, long SentBytes, double ElapsedSeconds, string Message);

public sealed class InternetSpeedTest
{
    /// <summary>
    /// Download stops at 200 MB or 8 seconds, whichever comes first, using requests of at most 25
    /// MB, so a full run makes at most eight download requests.
    /// </summary>
    private const long DownloadTarget = 200_000_000;
    /// <summary>
    /// Upload stops at 50 MB or 8 seconds, sent as repeated 2 MB posts, so at most 25 posts.
    /// </summary>
    private const long UploadTarget = 50_000_000;
    private const long DownloadMaxChunk = 25_000_000;
    private const int UploadBytes = 2_000_000;
    private const double DownloadSeconds = 8;
    private const double UploadSeconds = 8;
    /// <summary>
    /// The base URL can be overridden by the named environment variable, which is read once when
    /// the type is first used.
    /// </summary>
    private static readonly string Server = Environment.GetEnvironmentVariable("MONITEUR_SERVEUR_MESURE") ?? "https://speed.cloudflare.com";
    private readonly Action<SpeedTestReading> onReading;
    private readonly HttpMessageHandler? customHandler;
    /// <summary>
    /// Holds 1 while a run is in progress and 0 otherwise, and is changed only through Interlocked
    /// and Volatile so IsRunning can be read from other threads.
    /// </summary>
    private int running;

    public InternetSpeedTest(Action<SpeedTestReading> publish, HttpMessageHandler? handler = null)
    {
        onReading = publish;
        customHandler = handler;
    }

    public bool IsRunning => Volatile.Read(ref running) != 0;

    public async Task<SpeedTestReading> RunAsync(CancellationToken stop)
    {
        // Claims the run flag atomically; a caller arriving while a run is active gets null and no
        // measurement starts.
        if (Interlocked.CompareExchange(ref running, 1, 0) != 0)
            return null!;
        var clock = Stopwatch.StartNew();
        double? down = null, up = null;
        long received = 0, sent = 0;
        // The overall 30-second budget is linked to the caller's token; the catch blocks below
        // check which source fired to choose between "annule" and "echec".
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(stop);
        timeout.CancelAfter(TimeSpan.FromSeconds(30));
        try
        {
            // When no handler is supplied, a new one is created and the HttpClient disposes it; a
            // caller-supplied handler is not disposed here.
            var handler = customHandler ?? new HttpClientHandler { AutomaticDecompression = DecompressionMethods.None, AllowAutoRedirect = false };
            // An infinite HttpClient timeout leaves every time limit to the cancellation tokens.
            using var http = new HttpClient(handler, customHandler is null) { Timeout = Timeout.InfiniteTimeSpan };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("TORTELIN-Moniteur/1.2.1");
            http.DefaultRequestHeaders.CacheControl = new() { NoCache = true, NoStore = true };
            onReading(Report("preparation", "Connexion au serveur de mesure Cloudflare…"));
            // A zero-byte request sets up the connection before the rate stopwatch starts, so
            // setup time is not counted in the download rate.
            using (var warm = await http.GetAsync($"{Server}/__down?bytes=0", timeout.Token)) warm.EnsureSuccessStatusCode();
            var rate = Stopwatch.StartNew(); var nextReport = TimeSpan.Zero;
            var buffer = new byte[65536];
            using (var downloadTimeout = CancellationTokenSource.CreateLinkedTokenSource(timeout.Token))
            {
                downloadTimeout.CancelAfter(TimeSpan.FromSeconds(10));
                onReading(Report("reception", "Test de réception · transfert réel en cours"));
                try
                {
                    while (received < DownloadTarget && rate.Elapsed.TotalSeconds < DownloadSeconds)
                    {
                        // Example: after 175 MB have arrived, chunk is min(25 MB, 25 MB) = 25 MB;
                        // the loop condition is checked only between requests.
                        var chunk = Math.Min(DownloadMaxChunk, DownloadTarget - received);
                        // A fresh GUID makes each URL distinct, and reading only the headers first
                        // lets the body be counted as it streams.
                        using var response = await http.GetAsync($"{Server}/__down?bytes={chunk}&tortelin={Guid.NewGuid():N}", HttpCompletionOption.ResponseHeadersRead, downloadTimeout.Token);
                        response.EnsureSuccessStatusCode();
                        // A missing or different Content-Length aborts the whole test as a
                        // failure.
                        if (response.Content.Headers.ContentLength != chunk) throw new InvalidDataException("Réponse de mesure de taille inattendue.");
                        using var stream = await response.Content.ReadAsStreamAsync(downloadTimeout.Token);
                        long streamed = 0;
                        while (true)
                        {
                            var n = await stream.ReadAsync(buffer, downloadTimeout.Token);
                            if (n <= 0) break;
                            streamed += n;
                            // received grows per buffer read, so a chunk cut short by the phase
                            // timeout still counts toward the rate.
                            received += n;
                            if (streamed > chunk) throw new InvalidDataException("Réponse de mesure trop longue.");
                            // A provisional rate is published at most about every 300 ms of
                            // download time.
                            if (rate.Elapsed - nextReport >= TimeSpan.FromMilliseconds(300))
                            { down = Mbps(received, rate.Elapsed.TotalSeconds); onReading(Report("reception", "Test de réception · moyenne provisoire")); nextReport = rate.Elapsed; }
                        }
                        // A body shorter than requested is treated as an interrupted transfer and
                        // fails the test.
                        if (streamed != chunk) throw new IOException("Transfert de réception interrompu.");
                    }
                }
                catch (OperationCanceledException) when (!timeout.IsCancellationRequested && downloadTimeout.IsCancellationRequested && received > 0) { }
            }
            // The catch above absorbs only the 10-second phase timeout, and only once some bytes
            // have arrived. Example: 80 MB in 8 s gives 80,000,000·8/8/1,000,000 = 80 Mbps.
            down = Mbps(received, rate.Elapsed.TotalSeconds) ?? throw new IOException("Aucune donnée de réception mesurable.");
            // Restarted so the upload rate excludes download time.
            rate.Restart();
            var payload = new byte[UploadBytes];
            // The payload is filled once and reused for every post.
            RandomNumberGenerator.Fill(payload);
            using (var uploadTimeout = CancellationTokenSource.CreateLinkedTokenSource(timeout.Token))
            {
                uploadTimeout.CancelAfter(TimeSpan.FromSeconds(10));
                onReading(Report("envoi", "Test d’envoi · seuls les transferts confirmés sont comptés"));
                try
                {
                    while (sent < UploadTarget && rate.Elapsed.TotalSeconds < UploadSeconds)
                    {
                        using var content = new ByteArrayContent(payload);
                        content.Headers.ContentType = new("application/octet-stream");
                        using var response = await http.PostAsync($"{Server}/__up", content, uploadTimeout.Token);
                        response.EnsureSuccessStatusCode();
                        // sent grows only after a successful response, so a post cut off by the
                        // timeout adds nothing.
                        sent += payload.Length;
                        up = Mbps(sent, rate.Elapsed.TotalSeconds);
                        onReading(Report("envoi", "Test d’envoi · moyenne provisoire"));
                    }
                }
                catch (OperationCanceledException) when (!timeout.IsCancellationRequested && uploadTimeout.IsCancellationRequested) { }
            }
            // If no post completed before the upload timeout, up stays null and the result is
            // "partiel" with the download rate kept.
            return up is null ? Terminal("partiel", "Réception mesurée ; aucun transfert d’envoi complet confirmé. Réessayez hors partie.") :
                Terminal("termine", "Moyennes HTTP vers Cloudflare · dépendent du serveur, du Wi-Fi/VPN et du trafic concurrent ; ce ne sont pas les débits garantis de l’abonnement.");
        }
        catch (OperationCanceledException)
        { down = up = null; return Terminal(stop.IsCancellationRequested ? "annule" : "echec", stop.IsCancellationRequested ? "Test arrêté · aucun résultat validé." : "Délai du test dépassé · aucun résultat validé."); }
        catch (Exception ex) when (ex is HttpRequestException or IOException or InvalidDataException or InvalidOperationException)
        { down = up = null; return Terminal("echec", $"Test indisponible · {ex.Message}"); }
        finally { Volatile.Write(ref running, 0); }

        // Reads the captured locals at call time; the catch blocks clear down and up first, so
        // failure readings carry null rates.
        SpeedTestReading Report(string status, string message) => new(DateTimeOffset.Now, status, down, up, received, sent, clock.Elapsed.TotalSeconds, message);
        // Publishes the reading through the callback as well as returning it.
        SpeedTestReading Terminal(string status, string message) { var reading = Report(status, message); onReading(reading); return reading; }
    }

    /// <summary>
    /// Returns null for non-positive bytes, non-positive time, or non-finite time. Example:
    /// 2,000,000 bytes in 0.5 s gives 16,000,000/0.5/1,000,000 = 32 Mbps.
    /// </summary>
    public static double? Mbps(long bytes, double seconds) => bytes <= 0 || seconds <= 0 || double.IsNaN(seconds) || double.IsInfinity(seconds) ? null : bytes * 8d / seconds / 1_000_000d;
}
