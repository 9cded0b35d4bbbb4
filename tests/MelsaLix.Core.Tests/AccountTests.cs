using System.Net;
using System.Text;
using MelsaLix.Core.Account;
using MelsaLix.Core.Subscriptions;

namespace MelsaLix.Core.Tests;

public sealed class AccountTests
{
    private static readonly Uri First = new("https://one.example/");
    private static readonly Uri Second = new("https://two.example/");

    private sealed class Site(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        public List<Uri> Asked { get; } = new();

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Asked.Add(request.RequestUri!);
            return Task.FromResult(answer(request));
        }
    }

    private static HttpResponseMessage Answer(HttpStatusCode status, string body) =>
        new(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") };

    private static AccountApi Api(Site site, Uri? preferred = null) =>
        new(new ClientIdentity("0123456789abcdef0123456789abcdef"), [First, Second], preferred, site);

    [Fact]
    public async Task SignsInReadsTheAccountAndReleasesAPlace()
    {
        var site = new Site(request =>
        {
            Assert.Equal("0123456789abcdef0123456789abcdef", request.Headers.GetValues("X-HWID").Single());
            var body = request.Content?.ReadAsStringAsync().Result;
            return request.RequestUri!.AbsolutePath switch
            {
                "/api/login" when body == """{"login":"ivan","password":"secret"}""" =>
                    Answer(HttpStatusCode.OK, """{"token":"t1","account":{"id":7,"login":"ivan","telegram":"@ivan"}}"""),
                "/api/account" when request.Headers.Authorization?.ToString() == "Bearer t1" => Answer(HttpStatusCode.OK, """
                    {"account":{"id":7,"login":"ivan"},"links":{"buy":"https://one.example/account/buy"},
                     "subscriptions":[{"id":"a1","name":"Телефон","url":"https://one.example/sub/a1","expiresAtUtc":"2030-01-01T00:00:00+00:00",
                       "daysLeft":30,"expired":false,"active":true,"deviceLimit":2,"devices":{"used":2,"thisDevice":true}}]}
                    """),
                "/api/devices/release" when body == """{"subscriptionId":"a1"}""" => Answer(HttpStatusCode.OK, """{"released":true}"""),
                _ => Answer(HttpStatusCode.BadRequest, "{}"),
            };
        });
        using var api = Api(site);

        var login = await api.LoginAsync("ivan", "secret");
        var snapshot = await api.GetAccountAsync(login.Token);

        Assert.Equal(("t1", "@ivan"), (login.Token, login.Account.Telegram));
        var subscription = Assert.Single(snapshot.Subscriptions);
        Assert.Equal(new DateTimeOffset(2030, 1, 1, 0, 0, 0, TimeSpan.Zero), subscription.ExpiresAtUtc);
        Assert.True(subscription.CanChoose && subscription.Devices!.ThisDevice);
        Assert.Equal("https://one.example/account/buy", snapshot.Links.Buy);
        Assert.True(await api.ReleaseDeviceAsync("t1", "a1", CancellationToken.None));
        Assert.Equal(First, api.WorkingHost);
    }

    [Theory]
    [InlineData("login", HttpStatusCode.Unauthorized, "", AccountError.WrongCredentials, "Неверный логин или пароль.")]
    [InlineData("account", HttpStatusCode.Unauthorized, "", AccountError.SessionEnded, "Сессия закончилась. Войдите снова.")]
    [InlineData("release", HttpStatusCode.NotFound, "", AccountError.AddressChanged, null)]
    [InlineData("login", HttpStatusCode.Forbidden, """{"error":"Аккаунт заблокирован"}""", AccountError.Refused, "Аккаунт заблокирован")]
    [InlineData("account", HttpStatusCode.OK, "<html>", AccountError.BadAnswer, null)]
    [InlineData("login", HttpStatusCode.BadGateway, "", AccountError.Unreachable, null)]
    public async Task FailuresCarryTheirKindAndMessage(string call, HttpStatusCode status, string body, AccountError error, string? message)
    {
        var site = new Site(_ => Answer(status, body));
        using var api = Api(site);

        var ex = await Assert.ThrowsAsync<AccountException>(() => call switch
        {
            "login" => api.LoginAsync("ivan", "wrong"),
            "account" => api.GetAccountAsync("t1"),
            _ => api.ReleaseDeviceAsync("t1", "a1", CancellationToken.None),
        });

        Assert.Equal(error, ex.Error);
        Assert.Equal(error == AccountError.SessionEnded, ex.EndsSession);
        if (message is not null) Assert.Equal(message, ex.Message);
        // A 5xx gives way to the next site; any other answer is the site's word.
        Assert.Equal(status == HttpStatusCode.BadGateway ? 2 : 1, site.Asked.Count);
    }

    [Fact]
    public async Task TheSecondSiteAnswersWhenThePreferredIsDownAndIsAskedFirstAfter()
    {
        var site = new Site(request => request.RequestUri!.Host == First.Host
            ? throw new HttpRequestException("down")
            : Answer(HttpStatusCode.OK, """{"subscriptions":[]}"""));
        using var api = Api(site, preferred: new Uri("https://one.example"));

        await api.GetAccountAsync("t1");
        await api.GetAccountAsync("t1");

        Assert.Equal(Second, api.WorkingHost);
        Assert.Equal([First.Host, Second.Host, Second.Host], site.Asked.Select(uri => uri.Host));
    }

    /// <summary>"id:kind": ok (a free place), full (every place taken by others), mine (this device holds one),
    /// unknown (the site gives no device list), expired, off.</summary>
    private static AccountSubscription Subscription(string code)
    {
        var (id, kind) = (code.Split(':')[0], code.Split(':')[1]);
        return new AccountSubscription
        {
            Id = id, Name = id, Active = kind != "off", Expired = kind == "expired", DeviceLimit = 1,
            Devices = kind == "unknown" ? null : new AccountDevices { Used = kind == "ok" ? 0 : 1, ThisDevice = kind == "mine" },
        };
    }

    [Theory]
    [InlineData("a:ok b:ok", "a", ChoiceReason.None, ChoiceKind.Keep, "a", ChoiceReason.None)]
    [InlineData("a:ok b:full c:expired", null, ChoiceReason.None, ChoiceKind.Auto, "a", ChoiceReason.None)]
    [InlineData("a:ok b:ok", null, ChoiceReason.None, ChoiceKind.NeedsPicker, null, ChoiceReason.None)]
    [InlineData("b:full", null, ChoiceReason.None, ChoiceKind.NeedsPicker, null, ChoiceReason.None)]
    [InlineData("", null, ChoiceReason.None, ChoiceKind.Keep, null, ChoiceReason.None)]
    [InlineData("a:ok", "x", ChoiceReason.None, ChoiceKind.NeedsPicker, null, ChoiceReason.Gone)]
    [InlineData("a:ok d:off", "d", ChoiceReason.None, ChoiceKind.NeedsPicker, "d", ChoiceReason.Inactive)]
    [InlineData("a:ok c:expired", "c", ChoiceReason.None, ChoiceKind.NeedsPicker, "c", ChoiceReason.Expired)]
    [InlineData("a:ok b:full", "b", ChoiceReason.None, ChoiceKind.NeedsPicker, "b", ChoiceReason.FreedSlot)]
    [InlineData("c:expired", "c", ChoiceReason.None, ChoiceKind.Keep, "c", ChoiceReason.None)]
    [InlineData("a:mine", "a", ChoiceReason.OutOfSlots, ChoiceKind.NeedsPicker, "a", ChoiceReason.OutOfSlots)]
    public void DecideChoosesWhatTheDeviceUses(string codes, string? chosenId, ChoiceReason pending,
        ChoiceKind kind, string? subscriptionId, ChoiceReason reason)
    {
        var snapshot = new AccountSnapshot
        {
            Subscriptions = codes.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(Subscription).ToList(),
        };

        var choice = SubscriptionChoice.Decide(snapshot, chosenId, pending);

        Assert.Equal((kind, subscriptionId, reason), (choice.Kind, choice.Subscription?.Id, choice.Reason));
    }

    [Theory]
    [InlineData(null, true, false, false)]
    [InlineData("a:unknown", true, true, false)]
    [InlineData("a:mine", false, true, false)]
    [InlineData("a:ok", true, false, true)]
    [InlineData("a:expired", true, false, false)]
    public void SeatTellsAPlaceHeldFromOneLost(string? code, bool confirmed, bool listed, bool dropped)
    {
        Assert.Equal((listed, dropped), SubscriptionChoice.Seat(code is null ? null : Subscription(code), confirmed));
    }
}
