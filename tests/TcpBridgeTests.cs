/*
 * Tests a TcpBridge that takes JSON request objects. Each request goes to HandleAsync with a
 * callback that captures the reply. The bridge also pushes events such as incoming data and close
 * through the constructor delegate into a blocking queue. One test runs a full exchange against a
 * loopback listener, and a theory checks the error strings for refused requests.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using AlleLix;

namespace Dralevel.Tests;

public class TcpBridgeTests
{
    /// <summary>
    /// Bridge events land here, and NextEvent waits up to ten seconds for one before throwing.
    /// </summary>
    readonly BlockingCollection<JsonObject> _events = new();
    readonly TcpBridge _bridge;

    public TcpBridgeTests() => _bridge = new TcpBridge(_events.Add);

    // The page's messages arrive as JSON text.
    async Task<JsonObject> Ask(string json)
    {
        JsonObject? answer = null;
        // The reply is read only after HandleAsync completes, so the test relies on the callback
        // having run by then.
        await _bridge.HandleAsync(JsonNode.Parse(json)!.AsObject(), r => answer = r);
        return answer!;
    }

    JsonObject NextEvent() => _events.TryTake(out var e, 10_000) ? e : throw new TimeoutException();

    [Fact]
    public async Task ConnectsSendsReceivesAndCloses()
    {
        // Port 0 lets the OS pick a free port, which is then read back from LocalEndpoint.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        var connected = await Ask($$"""{"action":"connect","host":"127.0.0.1","port":{{port}}}""");
        Assert.True((bool)connected["ok"]!);
        var id = (string)connected["id"]!;
        using var server = await listener.AcceptTcpClientAsync();

        // The hex text "de ad" is expected to send two bytes, 0xde and 0xad, with the space
        // ignored.
        var sent = await Ask($$"""{"action":"send","id":"{{id}}","data":"de ad"}""");
        Assert.Equal(2, (int)sent["bytes"]!);
        var got = new byte[2];
        await server.GetStream().ReadExactlyAsync(got);
        Assert.Equal(new byte[] { 0xde, 0xad }, got);

        await server.GetStream().WriteAsync("hi"u8.ToArray());
        var data = NextEvent();
        // The server's "hi" is the bytes 0x68 and 0x69, expected back as the lowercase hex text
        // "6869".
        Assert.Equal(("data", id, "6869"), ((string)data["type"]!, (string)data["id"]!, (string)data["data"]!));

        Assert.Equal(id, (string)(await Ask("""{"action":"list"}"""))["ids"]![0]!);
        // "xyz" is not hex, so this send must be refused.
        Assert.False((bool)(await Ask($$"""{"action":"send","id":"{{id}}","data":"xyz"}"""))["ok"]!);
        Assert.True((bool)(await Ask($$"""{"action":"close","id":"{{id}}"}"""))["ok"]!);
        Assert.Equal("close", (string)NextEvent()["type"]!);
        Assert.Empty((await Ask("""{"action":"list"}"""))["ids"]!.AsArray());
    }

    [Theory]
    [InlineData("""{"action":"connect","host":" ","port":80}""", "missing host")]
    [InlineData("""{"action":"connect","host":"127.0.0.1","port":80.5}""", "invalid port")]
    [InlineData("""{"action":"connect","host":"127.0.0.1","port":"80"}""", "invalid port")]
    [InlineData("""{"action":"send","id":"tcp99","data":"00"}""", "unknown connection id")]
    [InlineData("""{"action":"close"}""", "missing connection id")]
    [InlineData("""{"action":"listen"}""", "unsupported tcp action")]
    public async Task RefusesABadRequest(string json, string error)
    {
        var answer = await Ask(json);
        Assert.False((bool)answer["ok"]!);
        Assert.Equal(error, (string)answer["error"]!);
    }
}
