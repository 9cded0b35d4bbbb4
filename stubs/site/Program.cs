// A plain stand-in for the product's account site and subscription panel, which can't be had.
// Users and subscriptions come from site.json beside it (plain passwords: it is a stand-in);
// sessions and the devices counted on each subscription live in memory until it stops.
// Run: dotnet run --project stubs/site --urls http://127.0.0.1:5080
//
//   POST api/login {login, password}      → {token, account: {id, login, telegram}}; 401 wrong password
//   GET  api/account (Bearer)             → {account, links: {account, buy, support}, subscriptions: [...]}
//   POST api/logout (Bearer)              → 204
//   POST api/devices/release (Bearer) {subscriptionId} → {released}
//   GET  sub/{id}                         → the subscription's servers; 403 + "x-hwid-limit: true" past the limit
//   GET  account, account/subscriptions/{id}/devices, account/buy, support, register, password/reset: pages for the browser
// Devices are told apart by the X-HWID header. Every address handed out is built from the request's own host.
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

var site = JsonSerializer.Deserialize<SiteData>(
    File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "site.json")), JsonSerializerOptions.Web)!;
var started = DateTimeOffset.UtcNow;
var sessions = new ConcurrentDictionary<string, SiteUser>();
// Subscription id → the X-HWID of each device holding a place; each set is locked while used.
var places = new ConcurrentDictionary<string, HashSet<string>>();

var app = WebApplication.Create(args);

string Home(HttpRequest request) => $"{request.Scheme}://{request.Host}{request.PathBase}/";
string Device(HttpRequest request) => request.Headers["X-HWID"].ToString();
SiteUser? Session(HttpRequest request) =>
    request.Headers.Authorization.ToString() is { } header && header.StartsWith("Bearer ", StringComparison.Ordinal)
    && sessions.TryGetValue(header.Substring(7), out var user) ? user : null;
IResult Refuse(int status, string error) => Results.Json(new { error }, statusCode: status);
HashSet<string> Places(string id) => places.GetOrAdd(id, _ => new HashSet<string>());
DateTimeOffset? Expires(SiteSubscription subscription) => subscription.Days is { } days ? started.AddDays(days) : null;
bool Expired(SiteSubscription subscription) => Expires(subscription) <= DateTimeOffset.UtcNow;
SiteSubscription? Find(string id) => site.Users.SelectMany(u => u.Subscriptions).FirstOrDefault(s => s.Id == id);

object Describe(SiteSubscription subscription, HttpRequest request)
{
    var expires = Expires(subscription);
    var held = Places(subscription.Id);
    lock (held)
    {
        return new
        {
            id = subscription.Id,
            name = subscription.Name,
            url = Home(request) + "sub/" + subscription.Id,
            expiresAtUtc = expires,
            daysLeft = expires is { } end ? Math.Max(0, (int)Math.Floor((end - DateTimeOffset.UtcNow).TotalDays)) : 0,
            expired = Expired(subscription),
            active = subscription.Active,
            deviceLimit = subscription.DeviceLimit,
            devices = new { used = held.Count, thisDevice = held.Contains(Device(request)) },
            devicesUrl = $"{Home(request)}account/subscriptions/{subscription.Id}/devices",
        };
    }
}

app.MapPost("/api/login", (LoginBody body) =>
{
    var user = site.Users.FirstOrDefault(u =>
        string.Equals(u.Login, body.Login?.Trim(), StringComparison.OrdinalIgnoreCase) && u.Password == body.Password);
    if (user is null)
        return Refuse(401, "Неверный логин или пароль");
    var token = Guid.NewGuid().ToString("N");
    sessions[token] = user;
    return Results.Json(new { token, account = new { id = user.Id, login = user.Login, telegram = user.Telegram } });
});

app.MapGet("/api/account", (HttpRequest request) =>
{
    if (Session(request) is not { } user)
        return Refuse(401, "Сессия закрыта");
    var home = Home(request);
    return Results.Json(new
    {
        account = new { id = user.Id, login = user.Login, telegram = user.Telegram },
        links = new { account = home + "account", buy = home + "account/buy", support = home + "support" },
        subscriptions = user.Subscriptions.Select(s => Describe(s, request)).ToList(),
    });
});

app.MapPost("/api/logout", (HttpRequest request) =>
{
    var token = request.Headers.Authorization.ToString();
    return token.StartsWith("Bearer ", StringComparison.Ordinal) && sessions.TryRemove(token.Substring(7), out _)
        ? Results.NoContent()
        : Refuse(401, "Сессия закрыта");
});

app.MapPost("/api/devices/release", (ReleaseBody body, HttpRequest request) =>
{
    if (Session(request) is not { } user)
        return Refuse(401, "Сессия закрыта");
    if (user.Subscriptions.FirstOrDefault(s => s.Id == body.SubscriptionId) is not { } subscription)
        return Refuse(403, "Такой подписки на аккаунте нет");
    var held = Places(subscription.Id);
    lock (held)
        return Results.Json(new { released = held.Remove(Device(request)) });
});

app.MapGet("/sub/{id}", (string id, HttpContext context) =>
{
    if (Find(id) is not { } subscription)
        return Results.NotFound();
    if (!subscription.Active || Expired(subscription))
        return Results.Text("Подписка не действует", "text/plain", Encoding.UTF8, 403);

    // A device past the limit is refused; one that already holds a place is served.
    var device = Device(context.Request);
    if (device.Length > 0)
    {
        var held = Places(id);
        lock (held)
        {
            if (!held.Contains(device) && subscription.DeviceLimit > 0 && held.Count >= subscription.DeviceLimit)
            {
                context.Response.Headers["x-hwid-limit"] = "true";
                return Results.Text("Заняты все места для устройств", "text/plain", Encoding.UTF8, 403);
            }
            held.Add(device);
        }
    }

    var headers = context.Response.Headers;
    headers["profile-title"] = site.Title;
    headers["subscription-userinfo"] = "upload=0; download=0; total=0"
        + (Expires(subscription) is { } end ? "; expire=" + end.ToUnixTimeSeconds() : "");
    headers["support-url"] = Home(context.Request) + "support";
    return subscription.Xray
        ? Results.Text(site.Xray.ToJsonString(), "application/json", Encoding.UTF8)
        : Results.Text(Convert.ToBase64String(Encoding.UTF8.GetBytes(string.Join("\n", site.Links))), "text/plain");
});

// It publishes no update: the manifest is not there.
app.MapGet("/download/windows.json", () => Results.NotFound());

// The browser pages: no sign-in here, the stand-in shows every subscription.
IResult Page(string title, string body) => Results.Content(
    $"<!doctype html><meta charset=utf-8><title>{WebUtility.HtmlEncode(title)}</title><h1>{WebUtility.HtmlEncode(title)}</h1>{body}",
    "text/html", Encoding.UTF8);

app.MapGet("/account", () => Page("Личный кабинет (стенд)", string.Concat(
    site.Users.SelectMany(u => u.Subscriptions.Select(s =>
        $"<p>{WebUtility.HtmlEncode(u.Login)}: <a href=\"account/subscriptions/{s.Id}/devices\">{WebUtility.HtmlEncode(s.Name)}</a></p>")))));

app.MapGet("/account/subscriptions/{id}/devices", (string id) =>
{
    if (Find(id) is not { } subscription)
        return Results.NotFound();
    var held = Places(id);
    string rows;
    lock (held)
        rows = string.Concat(held.Select(device =>
            $"<form method=post action=\"devices/remove\"><input type=hidden name=device value=\"{WebUtility.HtmlEncode(device)}\">"
            + $"{WebUtility.HtmlEncode(device)} <button>Отключить</button></form>"));
    return Page($"Устройства подписки «{subscription.Name}»", rows.Length > 0 ? rows : "<p>Устройств нет</p>");
});

app.MapPost("/account/subscriptions/{id}/devices/remove", async (string id, HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    var held = Places(id);
    lock (held)
        held.Remove(form["device"].ToString());
    return Results.Redirect($"{Home(request)}account/subscriptions/{id}/devices");
});

app.MapGet("/account/buy", () => Page("Покупка (стенд)", "<p>Стенд ничего не продаёт: подписки задаёт site.json.</p>"));
app.MapGet("/support", () => Page("Поддержка (стенд)", "<p>Это стенд: поддержки здесь нет.</p>"));
app.MapGet("/register", () => Page("Регистрация (стенд)", "<p>Пользователей стенда задаёт site.json.</p>"));
app.MapGet("/password/reset", () => Page("Восстановление пароля (стенд)", "<p>Пароли стенда записаны в site.json.</p>"));

app.Run();

record SiteData(string Title, List<SiteUser> Users, List<string> Links, JsonArray Xray);

record SiteUser(int Id, string Login, string Password, string? Telegram, List<SiteSubscription> Subscriptions);

/// <summary>Days: from the stand-in's start to the end, negative for one already over, null for none.</summary>
record SiteSubscription(string Id, string Name, int? Days, int DeviceLimit, bool Active = true, bool Xray = false);

record LoginBody(string? Login, string? Password);

record ReleaseBody(string? SubscriptionId);
