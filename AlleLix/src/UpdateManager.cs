using System.Diagnostics;
using System.Net.Http.Headers;
using System.Text.Json.Nodes;
using Microsoft.UI.Xaml;

namespace AlleLix;

/// <summary>
/// Download the installer from the update URL (carrying the user's API token), check that the
/// file is large enough to be an installer, then launch it silently and exit this process.
/// Progress is streamed to the page as {type:"update", state, progress, message}.
/// </summary>
public static class UpdateManager
{
    /// <summary>
    /// Not synchronized; this assumes calls come from the UI thread, where a second click while
    /// busy is simply ignored.
    /// </summary>
    static bool _busy;

    public static async Task InstallAsync(string url, Window owner, Func<JsonObject, Task> push)
    {
        if (_busy) return;
        _busy = true;
        string? file = null;
        try
        {
            var uri = new Uri(url);
            // Only HTTPS .exe paths on dralevel.com or its subdomains pass, because the bearer
            // token is sent to this host.
            if (uri.Scheme != "https"
                || !(uri.Host.Equals("dralevel.com", StringComparison.OrdinalIgnoreCase)
                     || uri.Host.EndsWith(".dralevel.com", StringComparison.OrdinalIgnoreCase))
                || !uri.AbsolutePath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Unexpected installer address.");

            var token = (await AuthManager.Instance.GetTokensAsync(owner, true)).Api;
            var dir = Path.Combine(Path.GetTempPath(), "dralevel-update");
            Directory.CreateDirectory(dir);
            // Only the URL's file name is used, so path segments cannot steer the write outside
            // the temp folder.
            file = Path.Combine(dir, Path.GetFileName(uri.LocalPath));

            using (var http = new HttpClient())
            {
                http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
                using var resp = await http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead);
                if (!resp.IsSuccessStatusCode)
                    throw new InvalidOperationException($"Download failed (HTTP {(int)resp.StatusCode}).");

                // -1 when the server sends no length; progress events are then skipped until the
                // final 1.
                var total = resp.Content.Headers.ContentLength ?? -1;
                long got = 0;
                var last = DateTime.MinValue;
                await using (var src = await resp.Content.ReadAsStreamAsync())
                await using (var dst = File.Create(file))
                {
                    var buf = new byte[80 * 1024];
                    int n;
                    while ((n = await src.ReadAsync(buf)) > 0)
                    {
                        await dst.WriteAsync(buf.AsMemory(0, n));
                        got += n;
                        // Throttled to one event per 100 ms so the page is not flooded on fast
                        // links.
                        if (total > 0 && (DateTime.UtcNow - last).TotalMilliseconds > 100)
                        {
                            last = DateTime.UtcNow;
                            await push(State("downloading", (double)got / total));
                        }
                    }
                }

                // A length floor only, of about 1 MB; it catches error pages or truncated bodies,
                // not tampered files.
                if (got < 1_000_000)
                    throw new InvalidOperationException("Downloaded installer is too small to be valid.");

                await push(State("downloading", 1));
                await push(State("installing"));

                // Inno Setup: silent, suppress its own dialogs, close this app if it's running.
                // Routed through powershell so it's REQUIRED to be elevated: a raw CreateProcess
                // on an app without requireAdministrator silently gets a *filtered* admin token
                // (UAC never shows).
                var me = Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "Dralevel.exe");
                // Failures are swallowed (-Wait inside try/catch): if the user declines
                // the UAC prompt, still reopen the *current* install below — a declined update
                // must never orphan the app.
                var script = "try { Start-Process -FilePath " + Ps(file)
                    + " -ArgumentList '/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /CLOSEAPPLICATIONS'"
                    + " -Verb RunAs -Wait } catch { };"
                    + " Start-Process -FilePath " + Ps(me);
                // ArgumentList quotes each argument, so the whole script reaches -Command as one
                // argument.
                var psi = new ProcessStartInfo("powershell.exe")
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                };
                foreach (var a in new[] { "-NoProfile", "-NonInteractive", "-WindowStyle", "Hidden",
                                          "-Command", script })
                    psi.ArgumentList.Add(a);
                Process.Start(psi);
                // Gives PowerShell a moment to start before this process exits.
                await Task.Delay(300);
                Application.Current.Exit();
            }
        }
        catch (Exception ex)
        {
            await push(State("error", message: ex.Message));
            // On failure, the downloaded file is revealed in Explorer so the user can run it by
            // hand.
            if (file != null && File.Exists(file))
                try { Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + file + "\"") { UseShellExecute = true }); } catch { }
        }
        finally { _busy = false; }
    }

    static JsonObject State(string state, double? progress = null, string? message = null)
    {
        var o = new JsonObject { ["state"] = state };
        if (progress is double p) o["progress"] = p;
        if (message != null) o["message"] = message;
        return o;
    }

    /// <summary>
    /// Builds a single-quoted PowerShell literal; embedded quotes are doubled, so O'Brien becomes
    /// 'O''Brien'.
    /// </summary>
    internal static string Ps(string s) => "'" + s.Replace("'", "''") + "'";
}
