using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Identity.Client;
using Microsoft.Identity.Client.Broker;
using Microsoft.UI.Xaml;
using WinRT.Interop;

namespace AlleLix;

/// <summary>
/// Signs the user in two ways. Work and school accounts go through MSAL.NET — the system browser
/// with a localhost redirect, or the Windows broker when opted in — and Dralevel accounts go through
/// the Dralevel directory's authorization code flow (PKCE, loopback redirect). Keeps the list of
/// signed-in accounts and switches between them.
/// </summary>
public sealed class AuthManager
{
    /// <summary>Every account ever signed in.</summary>
    public IReadOnlyList<AuthAccount> Accounts => _accounts;
    public string ActiveId { get; private set; } = ReadFile(ActiveFile) ?? "";
    public AuthDirectory Dir { get; private set; } = ReadFile(DirectoryFile) == "dralevel"
        ? AuthDirectory.Dralevel : AuthDirectory.Company;
    /// <summary>
    /// A company sign-in counts once the shared MSAL cache file exists, and a Dralevel sign-in once
    /// the active refresh token file exists.
    /// </summary>
    public bool HasAccount => System.IO.File.Exists(Dir == AuthDirectory.Dralevel ? DralevelTokenFile
        : System.IO.Path.Combine(App.DataDir, CacheFile));

    /// <summary>Serialises GetTokensAsync, SignInAsync, SignOutAsync and SwitchToAsync.</summary>
    readonly SemaphoreSlim _gate = new(1, 1);
    readonly List<AuthAccount> _accounts = ReadAccounts();
    static readonly string BrokerOptIn = System.IO.Path.Combine(App.DataDir, "auth.broker");
    static readonly string AccountFile = System.IO.Path.Combine(App.DataDir, "auth.account");
    static readonly string DirectoryFile = System.IO.Path.Combine(App.DataDir, "auth.directory");
    static readonly string DralevelTokenFile = System.IO.Path.Combine(App.DataDir, "auth.dralevel");
    static readonly string AccountsFile = System.IO.Path.Combine(App.DataDir, "auth.accounts");
    static readonly string ActiveFile = System.IO.Path.Combine(App.DataDir, "auth.active");
    static readonly string LogFile = System.IO.Path.Combine(App.DataDir, "auth.log");
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// This must stay below the static path fields and the Http client. Static initialisers run in
    /// text order, and the constructor reads ActiveFile, DirectoryFile and AccountsFile, so moving
    /// this line up would make them null when it runs.
    /// </summary>
    public static readonly AuthManager Instance = new();
    IPublicClientApplication? _browserPca;
    IPublicClientApplication? _brokerPca;
    Microsoft.Identity.Client.Extensions.Msal.MsalCacheHelper? _cache;
    const string CacheFile = "dralevel_msal.cache";
    // The work and school account app registration and its tenant.
    const string ClientId = "00000000-0000-0000-0000-000000000001";
    const string Authority = "https://login.microsoftonline.com/00000000-0000-0000-0000-000000000002";
    // Company directories: the system browser with a localhost redirect, or the Windows broker
    // when the auth.broker file opts in.
    static readonly string[] GraphScopes =
    [
        "User.Read", "Files.ReadWrite.All", "Sites.ReadWrite.All", "Group.ReadWrite.All",
        "Chat.ReadWrite", "Mail.ReadWrite", "Mail.Send", "eDiscovery.Read.All",
        "OnlineMeetings.ReadWrite", "People.Read", "Calendars.ReadWrite",
    ];
    static readonly string[] ApiScopes = ["api://00000000-0000-0000-0000-000000000001/access_as_user"];
    // The Dralevel directory: a public client (no secret) signing in on its own authority.
    const string DralevelClientId = "00000000-0000-0000-0000-000000000003";
    const string DralevelAuthority = "https://dralevel.ciamlogin.com/00000000-0000-0000-0000-000000000004";
    // The token endpoint hands back an id token and, with offline_access, a refresh token. The
    // refresh token lives DPAPI-sealed in auth.dralevel.
    const string DralevelScope = "openid profile email offline_access";
    string? _dralevelCached; // the id token
    DateTime _dralevelCachedExpiry;

    /// <summary>
    /// The cache helper is created once and reused. The calls that create it through here run under
    /// _gate.
    /// </summary>
    async Task<Microsoft.Identity.Client.Extensions.Msal.MsalCacheHelper> CacheAsync() =>
        _cache ??= await Microsoft.Identity.Client.Extensions.Msal.MsalCacheHelper.CreateAsync(
            new Microsoft.Identity.Client.Extensions.Msal.StorageCreationPropertiesBuilder(CacheFile, App.DataDir).Build());

    async Task<IPublicClientApplication> BrowserPcaAsync() => _browserPca ??= await CreatePcaAsync(false);
    async Task<IPublicClientApplication> BrokerPcaAsync() => _brokerPca ??= await CreatePcaAsync(true);

    async Task<IPublicClientApplication> CreatePcaAsync(bool broker)
    {
        var builder = PublicClientApplicationBuilder.Create(ClientId).WithAuthority(Authority, true);
        builder = broker
            ? builder.WithBroker(new BrokerOptions(BrokerOptions.OperatingSystems.Windows)
            {
                Title = "dralevel",
                ListOperatingSystemAccounts = true
            }).WithRedirectUri("ms-appx-web://microsoft.aad.brokerplugin/00000000-0000-0000-0000-000000000001")
            : builder.WithRedirectUri("http://localhost");
        var pca = builder.Build();
        (await CacheAsync()).RegisterCache(pca.UserTokenCache);
        return pca;
    }

    /// <summary>
    /// A company account is always usable. A Dralevel account is usable only while its parked
    /// refresh token exists, since switching to it has no other way to sign in silently.
    /// </summary>
    bool Usable(AuthAccount a) => a.Dir != "dralevel" || System.IO.File.Exists(DralevelTokenFile + "." + a.Id);
    /// <summary>Put the active Dralevel account's refresh token aside, so only the active Dralevel
    /// account ever owns auth.dralevel.</summary>
    void Park(string nextId)
    {
        // Nothing is parked when the current directory is not Dralevel, when no account is active,
        // when the same account is being re-selected, or when there is no token file. In the
        // re-select case, moving the file away would leave the account signed out.
        if (Dir != AuthDirectory.Dralevel || ActiveId.Length == 0 || ActiveId == nextId
            || !System.IO.File.Exists(DralevelTokenFile)) return;
        // The parked copy is named auth.dralevel.<id>. Use moves it back, and Usable checks for
        // it.
        try { System.IO.File.Move(DralevelTokenFile, DralevelTokenFile + "." + ActiveId, overwrite: true); }
        catch (Exception e) { Log("parking the Dralevel sign-in failed: " + e.Message); }
    }
    void SetActive(AuthAccount a)
    {
        ActiveId = a.Id;
        Dir = a.Dir == "dralevel" ? AuthDirectory.Dralevel : AuthDirectory.Company;
        SaveAccounts();
    }
    void Use(AuthAccount a)
    {
        // The order matters. The outgoing token is parked before the incoming one is moved into
        // auth.dralevel; the other way round would overwrite it.
        Park(a.Id);
        // The cached id token belongs to the previous account and must not be handed out for the
        // new one.
        _dralevelCached = null;
        if (a.Dir == "dralevel")
        {
            try { System.IO.File.Move(DralevelTokenFile + "." + a.Id, DralevelTokenFile, overwrite: true); }
            catch (Exception e) { Log("restoring the Dralevel sign-in failed: " + e.Message); }
        }
        else WriteFile(AccountFile, a.Id);
        SetActive(a);
    }
    void Register(AuthAccount a)
    {
        // Register parks the old account's token but restores nothing. DralevelRedeemAsync writes
        // the new refresh token after this call.
        Park(a.Id);
        _dralevelCached = null;
        // Re-registering an existing id replaces its entry and moves it to the end of the list, so
        // duplicates never build up.
        _accounts.RemoveAll(x => x.Id == a.Id);
        _accounts.Add(a);
        SetActive(a);
    }
    void SaveAccounts()
    {
        var arr = new JsonArray();
        foreach (var a in _accounts)
            arr.Add(new JsonObject { ["id"] = a.Id, ["dir"] = a.Dir, ["name"] = a.Name, ["email"] = a.Email });
        WriteFile(AccountsFile, arr.ToJsonString());
        WriteFile(ActiveFile, ActiveId);
        // The active account and its directory are saved together, so the next start restores the
        // pair that belongs together.
        WriteFile(DirectoryFile, Dir == AuthDirectory.Dralevel ? "dralevel" : "company");
    }
    static List<AuthAccount> ReadAccounts()
    {
        var list = new List<AuthAccount>();
        try
        {
            // A missing file reads as an empty list. A malformed entry stops parsing, but the
            // entries read before it are kept.
            if (JsonNode.Parse(ReadFile(AccountsFile) ?? "[]") is JsonArray arr)
                foreach (var node in arr)
                    list.Add(new AuthAccount(node!["id"]!.GetValue<string>(), node["dir"]!.GetValue<string>(),
                        node["name"]!.GetValue<string>(), node["email"]!.GetValue<string>()));
        }
        catch { }
        return list;
    }

    async Task<AuthTokens> CompanyAsync(Window owner, bool silentOnly, bool chooser, string? hint, CancellationToken ct)
    {
        IntPtr hwnd = WindowNative.GetWindowHandle(owner);
        // The broker is only used when opted in (the auth.broker file); if it fails on an
        // interactive attempt that wasn't cancelled, the system browser takes over.
        if (System.IO.File.Exists(BrokerOptIn))
        {
            try
            {
                var pca = await BrokerPcaAsync();
                return await AcquireAsync(pca, hwnd, silentOnly, true, chooser, hint, ct);
            }
            catch (MsalException ex) when (!silentOnly && ex.ErrorCode != "authentication_canceled")
            {
                Log("broker failed, using the browser: " + ex.ErrorCode + " " + ex.Message);
            }
        }
        var browser = await BrowserPcaAsync();
        return await AcquireAsync(browser, hwnd, silentOnly, false, chooser, hint, ct);
    }

    async Task<AuthTokens> AcquireAsync(IPublicClientApplication pca, IntPtr hwnd,
        bool silentOnly, bool broker, bool chooser, string? hint, CancellationToken ct)
    {
        var accounts = (await pca.GetAccountsAsync()).ToList();
        var lastId = ReadFile(AccountFile);
        // The account choice falls through in order: the one last recorded in AccountFile, then
        // the only cached account, then the broker's OS account, else null. A null account makes
        // the silent call throw, which leads to the interactive path.
        var account = (lastId is null ? null : accounts.FirstOrDefault(a => a.HomeAccountId?.Identifier == lastId))
            ?? (accounts.Count == 1 ? accounts[0] : null)
            // The broker has an "implicit account" — the current Windows sign-in — even when
            // GetAccountsAsync comes back empty.
            ?? (broker ? PublicClientApplication.OperatingSystemAccount : null);
        AuthenticationResult? graph = null;
        // The chooser path skips the silent attempt so that the account picker always appears.
        if (!chooser)
        {
            try { graph = await pca.AcquireTokenSilent(GraphScopes, account).ExecuteAsync(ct); }
            catch (MsalException ex) when (!silentOnly)
            {
                Log($"silent refresh failed for {account?.Username ?? "(no account)"}: {ex.ErrorCode} — signing in interactively");
            }
        }
        if (graph is null)
        {
            var prompt = pca.AcquireTokenInteractive(GraphScopes).WithParentActivityOrWindow(hwnd);
            if (chooser)
                prompt = prompt.WithPrompt(Microsoft.Identity.Client.Prompt.SelectAccount);
            if (!string.IsNullOrEmpty(hint))
                prompt = prompt.WithLoginHint(hint);
            if (!broker)
                prompt = prompt.WithUseEmbeddedWebView(false);   // the system browser
            graph = await prompt.ExecuteAsync(ct);
            // A different account came back: drop cached accounts that aren't in the list.
            foreach (var gone in accounts.Where(a =>
                         a.HomeAccountId?.Identifier != graph.Account.HomeAccountId?.Identifier
                         && !_accounts.Any(x => x.Id == a.HomeAccountId?.Identifier)))
                await pca.RemoveAsync(gone);
        }
        var id = graph.Account.HomeAccountId?.Identifier;
        if (id is not null && id != lastId)
            WriteFile(AccountFile, id);
        // The account is registered when it was newly chosen or differs from the active one. A
        // routine silent refresh of the active account leaves the list untouched.
        if (id is not null && (chooser || ActiveId != id))
            Register(new AuthAccount(id, "company", graph.ClaimsPrincipal?.FindFirst("name")?.Value
                ?? graph.Account.Username, graph.Account.Username));
        // The API token is fetched silently for the same account once the Graph token exists, so
        // no second prompt appears.
        var api = await pca.AcquireTokenSilent(ApiScopes, graph.Account).ExecuteAsync(ct);
        return new AuthTokens(graph.AccessToken, api.AccessToken, false);
    }

    async Task ClearCompanyAsync()
    {
        try
        {
            var pca = await BrowserPcaAsync();
            foreach (var a in await pca.GetAccountsAsync())
                await pca.RemoveAsync(a);
        }
        catch (Exception e) { Log("removing the Microsoft 365 sign-in failed: " + e.Message); }
        DeleteFile(System.IO.Path.Combine(App.DataDir, CacheFile));
        DeleteFile(AccountFile);
    }

    async Task<AuthTokens> DralevelAsync(bool silentOnly)
    {
        // The 5-minute margin keeps a token from expiring between being returned and being used.
        if (_dralevelCached is not null && _dralevelCachedExpiry > DateTime.UtcNow.AddMinutes(5))
            return new AuthTokens(_dralevelCached, _dralevelCached, Roaming: true);
        var refresh = ReadDralevelRefresh();
        if (refresh is not null)
        {
            try { return await DralevelRedeemAsync(new()
                { ["grant_type"] = "refresh_token", ["refresh_token"] = refresh }, CancellationToken.None); }
            catch (AuthServerException ex) when (!silentOnly && !ex.Message.Contains("AADSTS50196"))
            {
                Log("Dralevel silent refresh failed — signing in interactively: " + ex.Message);
            }
        }
        // Reached without a stored refresh token, or after a swallowed refresh failure: a silent
        // caller gets an error rather than a browser window.
        if (silentOnly) throw new AuthServerException("Not signed in");
        // The interactive path listens on a loopback port the browser redirects to — it must
        // give up on its own rather than waiting forever.
        using var interactive = new CancellationTokenSource(TimeSpan.FromMinutes(5));
        return await DralevelInteractiveAsync(false, null, interactive.Token);
    }

    /// <summary>Interactive sign-in against a loopback redirect: the system browser signs in,
    /// comes back to the port this process is listening on, and the code is redeemed directly
    /// (PKCE, no secret).</summary>
    async Task<AuthTokens> DralevelInteractiveAsync(bool chooser, string? hint, CancellationToken ct)
    {
        // This gives 32 random bytes, which encode as 43 base64url characters. Exactly 43
        // characters is the minimum length PKCE allows for a verifier.
        var verifier = Base64Url(RandomNumberGenerator.GetBytes(32));
        var state = Base64Url(RandomNumberGenerator.GetBytes(16));
        // The redirect names `localhost`, which may resolve to 127.0.0.1 or ::1 — IPv4 is always
        // bound, IPv6 on the same port too when it's free.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // Port 0 lets the OS choose a free port. The IPv6 listener then has to take that same
        // port, because the redirect URI names only one.
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        TcpListener? listener6 = null;
        // If ::1 is unavailable or the port is taken there, sign-in goes on over IPv4 only.
        try { (listener6 = new TcpListener(IPAddress.IPv6Loopback, port)).Start(); }
        catch { listener6 = null; }
        try
        {
            var redirect = $"http://localhost:{port}";
            var query = new Dictionary<string, string>
            {
                ["client_id"] = DralevelClientId,
                ["response_type"] = "code",
                ["redirect_uri"] = redirect,
                ["response_mode"] = "query",
                ["scope"] = DralevelScope,
                ["code_challenge"] = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))),
                ["code_challenge_method"] = "S256",
                ["state"] = state,
            };
            if (chooser) query["prompt"] = "login"; // "Sign in with another account"
            if (!string.IsNullOrEmpty(hint)) query["login_hint"] = hint;
            Process.Start(new ProcessStartInfo(DralevelAuthority + "/oauth2/v2.0/authorize?" +
                string.Join("&", query.Select(p => p.Key + "=" + Uri.EscapeDataString(p.Value)))) { UseShellExecute = true });
            var values = await WaitForRedirectAsync(listener, listener6, ct);
            // A missing or mismatched state is rejected the same way as an error reply, so a
            // redirect not started by this attempt never gets redeemed.
            if (values.GetValueOrDefault("state") != state || !values.TryGetValue("code", out var code))
                throw new AuthServerException(values.GetValueOrDefault("error_description")
                    ?? values.GetValueOrDefault("error") ?? "Authorization failed");
            return await DralevelRedeemAsync(new()
            {
                ["grant_type"] = "authorization_code",
                ["code"] = code,
                ["redirect_uri"] = redirect,
                ["code_verifier"] = verifier,
            }, ct, firstSignIn: true, chooser: chooser);
        }
        finally { listener.Stop(); listener6?.Stop(); }
    }

    /// <summary>Waits for the one HTTP request that carries the redirect's code or error. Stray
    /// connections get a 404 and don't count.</summary>
    static async Task<Dictionary<string, string>> WaitForRedirectAsync(TcpListener v4, TcpListener? v6, CancellationToken ct)
    {
        // Each pending accept is kept across loop turns, so a stray connection on one family never
        // abandons the accept still waiting on the other.
        Task<TcpClient>? a4 = null, a6 = null;
        while (true)
        {
            a4 ??= v4.AcceptTcpClientAsync(ct).AsTask();
            if (v6 is not null) a6 ??= v6.AcceptTcpClientAsync(ct).AsTask();
            // With no IPv6 listener, the IPv4 accept is awaited alone, so a6 stays null and the
            // else branch below is never taken.
            var winner = a6 is null ? a4 : await Task.WhenAny(a4, a6);
            // Only the finished accept is cleared, and the next turn restarts just that one.
            // Clearing both would start a second accept on a listener that already has one
            // pending.
            if (ReferenceEquals(winner, a4)) a4 = null; else a6 = null;
            using var client = await winner;
            try
            {
                var stream = client.GetStream();
                using var reader = new System.IO.StreamReader(stream, Encoding.ASCII, false, 8192, leaveOpen: true);
                // The request line is read as "GET /path?query HTTP/1.1", so the target is the
                // second space-separated part. An empty or malformed line leaves no query and gets
                // a 404.
                var parts = (await reader.ReadLineAsync(ct) ?? "").Split(' ');
                var urlPath = parts.Length > 1 ? parts[1] : "";
                int q = urlPath.IndexOf('?');
                var values = new Dictionary<string, string>();
                if (q >= 0)
                    foreach (var pair in urlPath[(q + 1)..].Split('&', StringSplitOptions.RemoveEmptyEntries))
                    {
                        int eq = pair.IndexOf('=');
                        // A pair without a key ("=x") or without any "=" is ignored. A repeated
                        // key keeps its last value. A "+" is turned into a space because browsers
                        // form-encode spaces that way.
                        if (eq > 0) values[Uri.UnescapeDataString(pair[..eq])] =
                            Uri.UnescapeDataString(pair[(eq + 1)..].Replace('+', ' '));
                    }
                // Only a request carrying code or error ends the wait. Favicon fetches and other
                // probes get an empty 404 and the loop keeps listening.
                bool hit = values.ContainsKey("code") || values.ContainsKey("error");
                string body = hit
                    ? "<!doctype html><meta charset=\"utf-8\"><title>Dralevel</title><body style=\"font-family:Segoe UI,sans-serif;background:#000;color:#fff;display:grid;place-items:center;height:100vh;margin:0\"><p>"
                      + (values.ContainsKey("code") ? "You are signed in. You can close this tab and return to Dralevel." : "Sign-in did not finish. You can close this tab and try again in Dralevel.")
                      + "</p></body>" : "";
                var bytes = Encoding.UTF8.GetBytes(body);
                var head = $"HTTP/1.1 {(hit ? "200 OK" : "404 Not Found")}\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: {bytes.Length}\r\nConnection: close\r\n\r\n";
                await stream.WriteAsync(Encoding.ASCII.GetBytes(head), ct);
                await stream.WriteAsync(bytes, ct);
                await stream.FlushAsync(ct);
                if (hit) return values;
            }
            catch (Exception e) when (e is System.IO.IOException or SocketException) { /* browsers drop sockets */ }
        }
    }

    async Task<AuthTokens> DralevelRedeemAsync(Dictionary<string, string> form, CancellationToken ct,
        bool firstSignIn = false, bool chooser = false)
    {
        form["client_id"] = DralevelClientId;
        form["scope"] = DralevelScope;
        using var response = await Http.PostAsync(DralevelAuthority + "/oauth2/v2.0/token", new FormUrlEncodedContent(form), ct);
        var text = await response.Content.ReadAsStringAsync(ct);
        if (!response.IsSuccessStatusCode) throw new AuthServerException(text);
        var json = JsonNode.Parse(text);
        var idToken = json?["id_token"]?.GetValue<string>();
        var refresh = json?["refresh_token"]?.GetValue<string>();
        // A refresh grant may omit a new refresh token, and the stored one is then kept. A first
        // sign-in without one would leave nothing to refresh with, so it fails.
        if (idToken is null || (firstSignIn && refresh is null))
            throw new AuthServerException("Sign-in returned no id token");
        var claims = JwtClaims(idToken);
        // If the id token has no oid, sub is used instead. With neither, the account list is not
        // touched, but the tokens are still cached and returned.
        var oid = claims?["oid"]?.GetValue<string>() ?? claims?["sub"]?.GetValue<string>();
        if (oid is not null)
        {
            // A new account, or one signed in again: make it the active one.
            if (chooser || ActiveId != oid)
            {
                var who = claims?["preferred_username"]?.GetValue<string>() ?? claims?["email"]?.GetValue<string>() ?? "";
                Register(new AuthAccount(oid, "dralevel",
                    claims?["name"]?.GetValue<string>() ?? who, who));
                // The incoming account's token is about to be written to auth.dralevel. A stale
                // parked copy under its id is removed so it cannot be restored later in place of
                // the fresh one.
                DeleteFile(DralevelTokenFile + "." + oid);
            }
        }
        if (refresh is not null) WriteDralevelRefresh(refresh);
        var exp = claims?["exp"]?.GetValue<long>();
        _dralevelCached = idToken;
        // Without an exp claim, the token is treated as valid for one hour. For example, exp
        // 1700000000 becomes that UTC instant, and DralevelAsync stops reusing the token 5 minutes
        // before it.
        _dralevelCachedExpiry = exp is null ? DateTime.UtcNow.AddHours(1)
            : DateTimeOffset.FromUnixTimeSeconds(exp.Value).UtcDateTime;
        return new AuthTokens(idToken, idToken, Roaming: true);
    }

    void ClearDralevel()
    {
        _dralevelCached = null;
        DeleteFile(DralevelTokenFile);
    }

    static string? ReadDralevelRefresh()
    {
        try
        {
            return System.IO.File.Exists(DralevelTokenFile)
                ? Encoding.UTF8.GetString(ProtectedData.Unprotect(System.IO.File.ReadAllBytes(DralevelTokenFile), null, DataProtectionScope.CurrentUser))
                : null;
        }
        catch { return null; }
    }
    static void WriteDralevelRefresh(string token)
    {
        try
        {
            System.IO.File.WriteAllBytes(DralevelTokenFile,
                ProtectedData.Protect(Encoding.UTF8.GetBytes(token), null, DataProtectionScope.CurrentUser));
        }
        catch (Exception e) { Log("storing the Dralevel sign-in failed: " + e.Message); }
    }
    static JsonNode? JwtClaims(string jwt)
    {
        try
        {
            // The payload is decoded without any signature check, and only display and expiry
            // claims are taken from it.
            var b64 = jwt.Split('.')[1].Replace('-', '+').Replace('_', '/');
            // This restores the "=" padding that base64url drops. For example, a length of 10 gets
            // 2 added, while a multiple of 4 gets 0.
            b64 = b64.PadRight(b64.Length + (4 - b64.Length % 4) % 4, '=');
            return JsonNode.Parse(Convert.FromBase64String(b64));
        }
        catch { return null; }
    }
    static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public async Task<AuthTokens> GetTokensAsync(Window owner, bool silentOnly = false)
    {
        await _gate.WaitAsync();
        try
        {
            if (Dir == AuthDirectory.Dralevel) return await DralevelAsync(silentOnly);
            return await CompanyAsync(owner, silentOnly, chooser: false, null, CancellationToken.None);
        }
        catch (Exception ex) when (ex is MsalException or AuthServerException)
        {
            Log($"sign-in failed ({(silentOnly ? "silent" : "interactive")}): {ex.Message}");
            throw;
        }
        finally { _gate.Release(); }
    }

    /// <summary>Interactive sign-in that ADDS the account to the list.</summary>
    public async Task SignInAsync(AuthDirectory dir, Window owner, string? email = null)
    {
        await _gate.WaitAsync();
        using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(5));
        try
        {
            // This is published so CancelSignIn can reach it. It is cleared before the gate is
            // released, so a later cancel cannot touch a disposed source.
            _signInCts = cts;
            if (dir == AuthDirectory.Dralevel) { await DralevelInteractiveAsync(true, email, cts.Token); return; }
            await CompanyAsync(owner, silentOnly: false, chooser: true, email, cts.Token);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Log($"sign-in ({dir}) failed: {ex.Message}");
            // A user closing the MSAL prompt is reported the same way as CancelSignIn and the
            // timeout.
            if (ex is MsalException { ErrorCode: "authentication_canceled" }) throw new OperationCanceledException();
            throw;
        }
        finally { _signInCts = null; _gate.Release(); }
    }

    CancellationTokenSource? _signInCts;

    /// <summary>Cancels a running interactive sign-in; the sign-in then throws
    /// OperationCanceledException.</summary>
    public void CancelSignIn()
    {
        // The source may be disposed between the null check and Cancel, and that race is ignored.
        try { _signInCts?.Cancel(); }
        catch (ObjectDisposedException) { }
    }
    public async Task<bool> SignOutAsync()
    {
        await _gate.WaitAsync();
        try
        {
            // The signed-out account is removed first, so it cannot be picked as the next account
            // below.
            _accounts.RemoveAll(a => a.Id == ActiveId);
            if (Dir == AuthDirectory.Dralevel) ClearDralevel();
            else
            {
                var id = ReadFile(AccountFile);
                try
                {
                    var pca = await BrowserPcaAsync();
                    var all = await pca.GetAccountsAsync();
                    foreach (var gone in all.Where(a => a.HomeAccountId?.Identifier == id))
                        await pca.RemoveAsync(gone);
                }
                catch (Exception e) { Log("removing the Microsoft 365 sign-in failed: " + e.Message); }
                DeleteFile(AccountFile);
            }
            // ActiveId is cleared before Use so that Park finds nothing active and does not park
            // the token just deleted.
            ActiveId = "";
            var next = _accounts.FirstOrDefault(Usable);
            if (next is not null) { Use(next); return true; }
            // Nothing usable is left: the parked Dralevel refresh tokens go with their accounts.
            foreach (var parked in _accounts) DeleteFile(DralevelTokenFile + "." + parked.Id);
            _accounts.Clear();
            SaveAccounts();
            ClearDralevel();
            await ClearCompanyAsync();
            return false;
        }
        finally { _gate.Release(); }
    }
    public async Task<bool> SwitchToAsync(string id)
    {
        await _gate.WaitAsync();
        try
        {
            var a = _accounts.FirstOrDefault(x => x.Id == id);
            // Switching fails for an unknown id, for the already active id, or for a Dralevel
            // account without a parked token.
            if (a is null || id == ActiveId || !Usable(a)) return false;
            Use(a);
            return true;
        }
        finally { _gate.Release(); }
    }

    /// <summary>The directory an address belongs to: domains in the work account tenant use the
    /// company directory, everything else the Dralevel directory.</summary>
    public static async Task<AuthDirectory> DirectoryForEmailAsync(string email)
    {
        // Without an "@", LastIndexOf gives -1, so the whole string is taken as the domain.
        var domain = email[(email.LastIndexOf('@') + 1)..].Trim().ToLowerInvariant();
        if (domain is "cyrerio.com" or "dralevel.com") return AuthDirectory.Company;
        if (domain.Length == 0) return AuthDirectory.Dralevel;
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            var doc = JsonNode.Parse(await Http.GetStringAsync(
                "https://login.microsoftonline.com/" + Uri.EscapeDataString(domain) + "/v2.0/.well-known/openid-configuration",
                cts.Token));
            var issuer = doc?["issuer"]?.GetValue<string>() ?? "";
            // The issuer names the domain's tenant id.
            return issuer.Contains(Authority[(Authority.LastIndexOf('/') + 1)..]) ? AuthDirectory.Company : AuthDirectory.Dralevel;
        }
        catch { return AuthDirectory.Dralevel; }
    }

    /// <summary>
    /// Contents are trimmed, and any read error counts as a missing file.
    /// </summary>
    static string? ReadFile(string path)
    { try { return System.IO.File.Exists(path) ? System.IO.File.ReadAllText(path).Trim() : null; } catch { return null; } }
    static void WriteFile(string path, string text) { try { System.IO.File.WriteAllText(path, text); } catch { } }
    static void DeleteFile(string path) { try { System.IO.File.Delete(path); } catch { } }
    static void Log(string line) { try { System.IO.File.AppendAllText(LogFile, $"{DateTime.Now:u} {line}\n"); } catch { } }
}
