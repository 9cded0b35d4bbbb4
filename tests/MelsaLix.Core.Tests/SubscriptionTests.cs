/*
 * Drives SubscriptionClient through an in-memory HttpMessageHandler, so no network is used. Stub
 * returns a prepared response and records the request, Page builds that response with optional
 * headers, and Fetch joins both to a fixed URL with a 32-character identity. The tests cover a
 * base64 page with title, expiry and support headers, a raw Xray JSON page, skipping one bad line,
 * the device-limit refusal, failures that must surface as CoreException, and reuse of the stored
 * device id.
 */
using System.Net;
using System.Net.Http;
using System.Text;
using MelsaLix.Core;
using MelsaLix.Core.Models;
using MelsaLix.Core.Subscriptions;

namespace MelsaLix.Core.Tests;

public class SubscriptionTests
{
    private const string Vless = "vless://11111111-2222-3333-4444-555555555555@one.example.com:443?security=tls&type=tcp#One";
    private const string Trojan = "trojan://secret@two.example.com:443#Two";

    /// <summary>Answers every request with the given response and keeps the request it saw.</summary>
    private sealed class Stub(Func<HttpResponseMessage> answer) : HttpMessageHandler
    {
        /// <summary>
        /// Overwritten on each call, so it holds the last request; tests read it after FetchAsync
        /// to inspect the headers sent.
        /// </summary>
        public HttpRequestMessage? Request { get; private set; }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Request = request;
            // answer runs once per request, so a delegate that throws makes SendAsync fail like a
            // broken connection.
            return Task.FromResult(answer());
        }
    }

    private static HttpResponseMessage Page(string body, HttpStatusCode status = HttpStatusCode.OK, params (string Name, string Value)[] headers)
    {
        var response = new HttpResponseMessage(status) { Content = new StringContent(body) };
        foreach (var (name, value) in headers)
            response.Headers.TryAddWithoutValidation(name, value);
        return response;
    }

    private static async Task<ParsedSubscription> Fetch(Func<HttpResponseMessage> answer, ClientIdentity? identity = null)
    {
        // The client takes the stub as its handler and is disposed by using; new string('a', 32)
        // gives the 32-character device id used elsewhere.
        using var client = new SubscriptionClient(identity ?? new ClientIdentity(new string('a', 32)), new Stub(answer));
        return await client.FetchAsync("https://panel.example.com/sub/token");
    }

    [Fact]
    public async Task Base64PageOfLinksBecomesServersWithThePageInfoAndIsAskedAsThisDevice()
    {
        var identity = new ClientIdentity("0123456789abcdef0123456789abcdef");
        var stub = new Stub(() => Page(Convert.ToBase64String(Encoding.UTF8.GetBytes(Vless + "\n" + Trojan + "\n")), HttpStatusCode.OK,
            ("profile-title", "base64:" + Convert.ToBase64String(Encoding.UTF8.GetBytes("Моя подписка"))),
            ("subscription-userinfo", "upload=1; download=2; total=3; expire=1893456000"),
            ("support-url", "https://t.me/support")));
        using var client = new SubscriptionClient(identity, stub);

        var parsed = await client.FetchAsync("https://panel.example.com/sub/token");

        // Two links in give two servers out, in page order, named by their # fragments.
        Assert.Equal(["One", "Two"], parsed.Servers.Select(server => server.Name));
        Assert.Equal("Моя подписка", parsed.Info.Title);
        Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(1893456000), parsed.Info.ExpiresAt);
        Assert.Equal("https://t.me/support", parsed.Info.SupportUrl);
        // The request must carry the identity's DeviceId in X-HWID exactly once.
        Assert.Equal(identity.DeviceId, stub.Request!.Headers.GetValues("X-HWID").Single());
    }

    [Fact]
    public async Task PlainInfoWithoutEndAndAnUnsafeSupportAddress()
    {
        var parsed = await Fetch(() => Page(Vless, HttpStatusCode.OK,
            ("profile-title", "Plain"), ("subscription-userinfo", "upload=0; download=0; total=0; expire=0"), ("support-url", "file:///C:/Windows/notepad.exe")));

        // A title without the base64: prefix is kept as is; expire=0 gives no expiry, and a file:
        // URL is dropped, leaving SupportUrl null.
        Assert.Equal(("Plain", null, null), (parsed.Info.Title, parsed.Info.ExpiresAt, parsed.Info.SupportUrl));
    }

    [Fact]
    public async Task XrayJsonPageBecomesServers()
    {
        const string json = """
            [{"remarks": "JSON server", "outbounds": [
                {"tag": "proxy", "protocol": "vless", "settings": {"vnext": [{"address": "json.example.com", "port": 8443, "users": [{"id": "x"}]}]}},
                {"tag": "direct", "protocol": "freedom"}]}]
            """;

        var server = Assert.Single((await Fetch(() => Page(json))).Servers);

        Assert.Equal(("JSON server", "json.example.com", 8443), (server.Name, server.Address, server.Port));
    }

    [Fact]
    public async Task BadLinkIsSkippedAndTheRestKept()
    {
        // A # comment line and a link without a port are skipped without failing the page, and
        // CRLF line ends are accepted.
        var parsed = await Fetch(() => Page("# comment\r\nvless://no-port@bad.example.com#Bad\r\n" + Trojan + "\r\n"));

        Assert.Equal("Two", Assert.Single(parsed.Servers).Name);
    }

    [Theory]
    [InlineData("x-hwid-limit")]
    [InlineData("X-HWID-Limit")]
    public async Task PanelRefusingThisDeviceIsTheDeviceLimit(string header)
    {
        await Assert.ThrowsAsync<DeviceLimitException>(() => Fetch(() => Page("", HttpStatusCode.Forbidden, (header, "true"))));
    }

    [Theory]
    [InlineData(403, "")]
    [InlineData(500, Vless)]
    [InlineData(200, "")]
    [InlineData(200, "vless://no-port@bad.example.com#Bad")]
    [InlineData(0, "")]
    public async Task FailuresReachTheUserAsCoreException(int status, string body)
    {
        Func<HttpResponseMessage> answer = status == 0
            ? () => throw new HttpRequestException("connection refused")
            : () => Page(body, (HttpStatusCode)status);

        var error = await Assert.ThrowsAsync<CoreException>(() => Fetch(answer));

        Assert.IsNotType<DeviceLimitException>(error);
    }

    [Fact]
    public void IdentityFileIsReusedOnTheNextStart()
    {
        // The directory does not exist yet; the finally block deletes it, which expects
        // ForThisMachine to have created it.
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "device-id");
        try
        {
            var first = ClientIdentity.ForThisMachine(path);

            // A second call on the same path must read back the first id instead of making a new
            // one.
            Assert.Equal(first.DeviceId, ClientIdentity.ForThisMachine(path).DeviceId);
        }
        finally
        {
            Directory.Delete(Path.GetDirectoryName(path)!, true);
        }
    }
}
