using System.Text.Json.Nodes;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Web.WebView2.Core;

namespace AlleLix;

/// <summary>
/// The main window: a WebView2 showing the user's web app. The page's messages (JSON text with a
/// "type") go to the class that does the work, and each answer goes back with the same type, "ok"
/// and, on failure, "error". Links arrive as {type:"link", url}.
/// </summary>
public sealed class MainWindow : Window
{
    readonly WebView2 _web = new();
    readonly TcpBridge _tcp;
    readonly FileSystemWatcher _inbox;
    string? _link;
    bool _ready;

    public MainWindow(string? link)
    {
        Title = "Dralevel";
        Content = _web;
        _link = link;
        _tcp = new TcpBridge(Post);
        Directory.CreateDirectory(App.LinkInbox);
        // DralevelLink renames each link from .tmp to .txt once it is written.
        _inbox = new FileSystemWatcher(App.LinkInbox, "*.txt") { EnableRaisingEvents = true };
        _inbox.Renamed += (_, _) => DispatcherQueue.TryEnqueue(Deliver);
        Closed += (_, _) => _inbox.Dispose();
        _ = StartAsync();
    }

    async Task StartAsync()
    {
        await _web.EnsureCoreWebView2Async();
        _web.CoreWebView2.WebMessageReceived += OnMessage;
        _web.CoreWebView2.NavigationCompleted += (_, e) => { _ready = e.IsSuccess; Deliver(); };
        _web.Source = new Uri(AppUrl.Current);
        await ShowAppAsync();
    }

    /// <summary>Resolves the web app address and navigates when the page shown is not that app.</summary>
    async Task ShowAppAsync()
    {
        await AppUrl.ResolveAsync(this);
        if (!AppUrl.IsCurrent(_web.Source?.ToString() ?? "")) _web.Source = new Uri(AppUrl.Current);
    }

    /// <summary>Posts the command line's link and the dropped ones once a page has loaded.</summary>
    void Deliver()
    {
        if (!_ready) return;
        var links = App.TakeLinks();
        if (_link != null) links.Insert(0, _link);
        _link = null;
        foreach (var url in links) Post(new JsonObject { ["type"] = "link", ["url"] = url });
    }

    void Post(JsonObject message) =>
        DispatcherQueue.TryEnqueue(() => _web.CoreWebView2?.PostWebMessageAsJson(message.ToJsonString()));

    async void OnMessage(CoreWebView2 sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        var answer = new JsonObject();
        try
        {
            var message = JsonNode.Parse(e.TryGetWebMessageAsString()) as JsonObject
                ?? throw new InvalidOperationException("a message must be a JSON object");
            var type = message["type"]?.GetValue<string>();
            answer["type"] = type;
            var auth = AuthManager.Instance;
            switch (type)
            {
                case "tcp":
                    await _tcp.HandleAsync(message, reply =>
                    {
                        reply["type"] = "tcp";
                        reply["action"] = message["action"]?.DeepClone();
                        Post(reply);
                    });
                    return;
                case "update":
                    await UpdateManager.InstallAsync(message["url"]?.GetValue<string>() ?? "", this, state =>
                    {
                        state["type"] = "update";
                        Post(state);
                        return Task.CompletedTask;
                    });
                    return;
                case "tokens":
                    var tokens = await auth.GetTokensAsync(this);
                    answer["graph"] = tokens.Graph;
                    answer["api"] = tokens.Api;
                    break;
                case "cancelSignIn":
                    auth.CancelSignIn();
                    break;
                case "signIn":
                    var email = message["email"]?.GetValue<string>() ?? "";
                    await auth.SignInAsync(await AuthManager.DirectoryForEmailAsync(email), this, email);
                    await AccountChangedAsync();
                    goto case "accounts";
                case "switch":
                    if (!await auth.SwitchToAsync(message["id"]?.GetValue<string>() ?? ""))
                        throw new InvalidOperationException("cannot switch to that account");
                    await AccountChangedAsync();
                    goto case "accounts";
                case "signOut":
                    await auth.SignOutAsync();
                    await AccountChangedAsync();
                    goto case "accounts";
                case "accounts":
                    answer["accounts"] = new JsonArray(auth.Accounts.Select(a => (JsonNode)new JsonObject
                        { ["id"] = a.Id, ["dir"] = a.Dir, ["name"] = a.Name, ["email"] = a.Email }).ToArray());
                    answer["active"] = auth.ActiveId;
                    break;
                default:
                    throw new InvalidOperationException("unsupported message type");
            }
            answer["ok"] = true;
        }
        catch (Exception ex)
        {
            answer["ok"] = false;
            answer["error"] = ex.Message;
        }
        Post(answer);
    }

    async Task AccountChangedAsync()
    {
        AppUrl.Reset();
        await ShowAppAsync();
    }
}
