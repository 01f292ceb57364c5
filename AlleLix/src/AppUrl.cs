using System.Net.Http.Headers;
using System.Text.Json.Nodes;

namespace AlleLix;

public static class AppUrl
{
    /// <summary>
    /// Fallback address, used until a lookup succeeds and restored by Reset.
    /// </summary>
    public const string Home = "https://app.example/v21.html";
    const string Lookup = "https://app.example/api/company/app-url";

    /// <summary>
    /// One shared client for every lookup; a timeout throws and is caught below, so Current stays
    /// unchanged.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    /// The web app URL for this user; Home until it has been resolved.
    public static string Current { get; private set; } = Home;
    /// <summary>
    /// Set only after a successful https reply, so a failed lookup leaves it false and the next
    /// call asks again.
    /// </summary>
    public static bool Known { get; private set; }

    public static void Reset()
    {
        Current = Home;
        Known = false;
    }

    /// Ask the server which web URL belongs to this user. Any failure
    /// (auth, network, unexpected reply) keeps Current.
    /// Asks at most once per run; Known resets on account switch.
    public static async Task<string> ResolveAsync(Microsoft.UI.Xaml.Window owner)
    {
        // Without an account this returns Home and makes no network call.
        if (Known || !AuthManager.Instance.HasAccount) return Current;

        try
        {
            var tokens = await AuthManager.Instance.GetTokensAsync(owner, silentOnly: true);
            using var req = new HttpRequestMessage(HttpMethod.Get, Lookup);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", tokens.Api);

            using var res = await Http.SendAsync(req);
            if (!res.IsSuccessStatusCode) return Current;

            // 200 carries {"url": "..."}.
            var url = (JsonNode.Parse(await res.Content.ReadAsStringAsync()) as JsonObject)?["url"]?.GetValue<string>();
            // A missing or non-https url is rejected; a non-string url makes GetValue throw, which
            // also keeps Current.
            if (url == null || !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                return Current;

            Current = url;
            Known = true;
        }
        catch (Exception)
        {
            // Keep Current.
        }
        return Current;
    }

    // Host and path only: the query string does not count against a match.
    public static bool IsCurrent(string url)
        => Uri.TryCreate(url, UriKind.Absolute, out var a)
        && Uri.TryCreate(Current, UriKind.Absolute, out var b)
        && string.Equals(a.Host, b.Host, StringComparison.OrdinalIgnoreCase)
        && a.AbsolutePath == b.AbsolutePath;
}
