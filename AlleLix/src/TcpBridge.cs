/*
 * Runs raw TCP client connections for a page, driven by JSON requests whose "action" field selects
 * connect, send, close or list. HandleAsync answers through reply, turning any exception into
 * {ok:false, error}. A successful connect stores the client in the shared concurrent dictionary
 * under a generated id and starts a background receive loop that pushes incoming bytes through the
 * event callback. Connections leave the dictionary only through Drop, so whichever of page close,
 * remote close or read error comes first emits the single close or error event.
 */
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Text.Json.Nodes;

namespace AlleLix;

/// <summary>
/// TCP tab backend: serial-style raw sockets over WebView2. Connections are opened up front (5 s
/// connect timeout), then written to / read from by ID; incoming bytes are forwarded to the page
/// as {type:"data"} events (hex).
/// </summary>
public sealed class TcpBridge
{
    /// <summary>
    /// The limit is checked against the live dictionary, so dropped connections free their slots.
    /// </summary>
    const int MaxConnections = 16;
    const int ConnectTimeoutMs = 5000;
    readonly Action<JsonObject> _onEvent;
    readonly ConcurrentDictionary<string, TcpClient> _connections = new();
    /// <summary>
    /// Incremented atomically, so ids run tcp1, tcp2 and so on and are never reused within one
    /// instance.
    /// </summary>
    int _counter;

    public TcpBridge(Action<JsonObject> onEvent) => _onEvent = onEvent;

    public async Task HandleAsync(JsonObject body, Action<JsonObject> reply)
    {
        try
        {
            switch (Text(body, "action"))
            {
                case "connect":
                {
                    var host = Text(body, "host").Trim();
                    // Read as a double so that a fractional value such as 80.5 is rejected by the
                    // integer check below; a missing or non-numeric port becomes 0 and fails the
                    // range check.
                    var port = body?["port"] is JsonValue pv && pv.TryGetValue(out double pn) ? pn : 0;
                    if (host.Length == 0) throw new InvalidOperationException("missing host");
                    if (port is < 1 or > 65535 || port != Math.Floor(port))
                        throw new InvalidOperationException("invalid port");
                    if (_connections.Count >= MaxConnections)
                        throw new InvalidOperationException($"too many open connections (max {MaxConnections}) — close some first");

                    var client = new TcpClient();
                    try
                    {
                        using var cts = new CancellationTokenSource(ConnectTimeoutMs);
                        await client.ConnectAsync(host, (int)port, cts.Token);
                    }
                    catch (Exception ex) // SocketException, or the cancellation token (timeout/offline)
                    {
                        // The client was never registered, so nothing else would dispose it.
                        client.Dispose();
                        throw new InvalidOperationException(
                            "connect failed: " + (ex is OperationCanceledException ? "no answer in 5 s" : ex.Message));
                    }
                    // Turns off Nagle batching so small writes are sent at once.
                    client.NoDelay = true;

                    var id = $"tcp{Interlocked.Increment(ref _counter)}";
                    _connections[id] = client;
                    // Replying before the receive loop starts means data events for this id follow
                    // the page's knowledge of the id.
                    reply(new JsonObject { ["ok"] = true, ["id"] = id, ["host"] = host, ["port"] = (int)port });
                    // Not awaited; the loop catches its own exceptions.
                    _ = ReceiveAsync(id, client);
                    break;
                }
                case "send":
                {
                    var id = Text(body, "id");
                    if (!_connections.TryGetValue(id, out var client))
                        throw new InvalidOperationException("unknown connection id");
                    byte[] data;
                    // Spaces are stripped, so "0a 1b" gives two bytes; bad hex or an odd digit
                    // count becomes empty and is rejected next.
                    try { data = Convert.FromHexString(Text(body, "data").Replace(" ", "")); }
                    catch (FormatException) { data = []; }
                    if (data.Length == 0) throw new InvalidOperationException("data must be a non-empty hex string");
                    await client.GetStream().WriteAsync(data);
                    reply(new JsonObject { ["ok"] = true, ["id"] = id, ["bytes"] = data.Length });
                    break;
                }
                case "close":
                {
                    var id = Text(body, "id");
                    if (id.Length == 0) throw new InvalidOperationException("missing connection id");
                    // An unknown or already dropped id still gets ok, so repeating close is
                    // harmless.
                    if (Drop(id)) Emit(id, "close", "closed");
                    reply(new JsonObject { ["ok"] = true, ["id"] = id });
                    break;
                }
                case "list":
                    reply(new JsonObject
                    {
                        ["ok"] = true,
                        ["ids"] = new JsonArray(_connections.Keys.Order()
                            .Select(k => (JsonNode)k).ToArray()),
                    });
                    break;
                default:
                    throw new InvalidOperationException("unsupported tcp action");
            }
        }
        catch (Exception ex) { reply(new JsonObject { ["ok"] = false, ["error"] = ex.Message }); }
    }

    async Task ReceiveAsync(string id, TcpClient client)
    {
        // Reused for every read; each event hex-encodes only the n bytes just read, two characters
        // per byte.
        var buffer = new byte[65536];
        try
        {
            var stream = client.GetStream();
            int n;
            while ((n = await stream.ReadAsync(buffer)) > 0)
                _onEvent(new JsonObject
                {
                    ["id"] = id,
                    ["type"] = "data",
                    ["data"] = Convert.ToHexString(buffer, 0, n).ToLowerInvariant(),
                });
            if (Drop(id)) Emit(id, "close", "closed by remote");
        }
        catch (Exception ex)
        {
            // A page close disposes the client and makes this read throw, but Drop then returns
            // false, so no error follows the close event.
            if (Drop(id)) Emit(id, "error", ex.Message);
        }
    }

    bool Drop(string id)
    {
        // TryRemove lets only one caller win for an id, which keeps disposal and the event to one
        // each.
        if (!_connections.TryRemove(id, out var client)) return false;
        client.Dispose();
        return true;
    }

    void Emit(string id, string type, string message) =>
        _onEvent(new JsonObject { ["id"] = id, ["type"] = type, ["message"] = message });

    /// <summary>
    /// Gives "" for a null body, a missing key, a non-string value or JSON null.
    /// </summary>
    static string Text(JsonObject? body, string key) =>
        body?[key] is JsonValue v && v.TryGetValue(out string? s) ? s ?? "" : "";
}
