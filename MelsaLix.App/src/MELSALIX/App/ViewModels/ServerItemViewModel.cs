/*
 * Wraps one server profile as a list row. The constructor splits a leading emoji off the name into
 * a flag or a badge emoji, and it derives the display name, a letter badge, a subtitle and the
 * endpoint list once. Ping and availability arrive later through SetPing, SetChecking and
 * SetAvailability, which store state and notify the text and level properties that depend on it.
 * The static helpers recognise separator-style names that act as group headings and compute
 * display names without creating an item.
 */
using System.Collections.Generic;
using System.Reflection;
using MelsaLix.App.Services;
using MelsaLix.Core.Engine;
using MelsaLix.Core.Models;

namespace MelsaLix.App.ViewModels;

/// <summary>Сервер в списке. Пинг подписывается отдельно — сеть не блокирует отрисовку.</summary>
[Obfuscation(Exclude = true, ApplyToMembers = true)]   // имена членов — контракт с WPF-биндингами
public sealed class ServerItemViewModel : ObservableObject
{
    private int? _ping;
    private bool _pinged;
    private Availability? _availability;
    private bool _checking;
    private bool _showSeparator;

    public ServerItemViewModel(ServerProfile profile, ServerGroup? group = null)
    {
        Profile = profile;
        Group = group;
        (string? lead, string rest) = Emoji.TakeLeading(profile.Name);
        // Флаг страны рисуется отдельно, прочие эмодзи — на плашке.
        if (lead is not null && Emoji.IsFlag(lead))
            Flag = lead;
        else
            BadgeEmoji = lead;
        // Uses the text after the emoji when there is any, the trimmed name when no emoji leads,
        // and for a lone emoji its Emoji.CountryCode result or the emoji itself.
        DisplayName = rest.Length > 0 ? rest : lead is null ? profile.Name.Trim() : Emoji.CountryCode(lead) ?? lead;
        // A letter badge appears only when no emoji leads the name; otherwise the flag or
        // BadgeEmoji takes its place.
        Badge = lead is null ? Initial(DisplayName) : string.Empty;
        // A description wins; an auto profile without one gets a chooses-from-N-servers line whose
        // plural form comes from Format.Plural; otherwise the subtitle is empty.
        Subtitle = !string.IsNullOrEmpty(profile.Description)
            ? profile.Description!
            : profile.AutoServers > 0 ? $"Сам выбирает из {profile.AutoServers} {Format.Plural(profile.AutoServers, "сервера", "серверов", "серверов")}" : "";
        Endpoints = ServerEndpoints.Of(profile);
    }

    public ServerProfile Profile { get; }
    public ServerGroup? Group { get; }
    public string Id => Profile.Id;
    public string DisplayName { get; }

    /// <summary>Эмодзи-флаг — рисуется отдельно, шрифтом для эмодзи, в цвете.</summary>
    public string? Flag { get; }
    public bool HasFlag => Flag is not null;

    /// <summary>Эмодзи, не флаг — рисуется на плашке вместо буквы.</summary>
    public string? BadgeEmoji { get; }
    public string Badge { get; }

    public bool IsAuto => Profile.AutoServers > 0;
    public string Subtitle { get; }
    public IReadOnlyList<(string Host, int Port)> Endpoints { get; }

    public string PingText => _pinged ? (_ping is { } ms ? $"{ms} мс" : "нет ответа") : "";
    /// <summary>
    /// Blank until the first SetPing. A null ping matches no relational arm and lands on poor, so
    /// 80 ms is good, 150 is fair, and 250 or no answer is poor.
    /// </summary>
    public string PingLevel => !_pinged ? "" : _ping switch
    {
        <= 100 => "good",
        <= 200 => "fair",
        _ => "poor",
    };

    /// <summary>
    /// Marks the item as pinged even for null, so a failed ping shows a no-answer text instead of
    /// staying blank.
    /// </summary>
    public void SetPing(int? milliseconds)
    {
        _ping = milliseconds;
        _pinged = true;
        OnPropertiesChanged(nameof(PingText), nameof(PingLevel));
    }

    /// <summary>Для авто-сервера — сколько серверов из него работает; для одиночного — есть ли ответ.</summary>
    public string Detail
    {
        get
        {
            // Checking takes precedence, then the last availability result, then the static
            // subtitle.
            if (_checking) return "Проверяем подключение…";
            if (_availability is { } a)
            {
                // Auto servers report all working, some working with a plural-matched verb (for
                // example 3 of 5), or none; a single server reports only IsAvailable.
                if (IsAuto && a.Working == a.Total)
                    return $"Доступен · все {a.Total} работают";
                if (a.Working > 0 && IsAuto)
                {
                    return $"Доступен · {Format.Plural(a.Working, "работает", "работают", "работают")} {a.Working} из {a.Total}";
                }
                return IsAuto
                    ? $"Недоступен · ни один из {a.Total}"
                    : a.IsAvailable ? "Доступен" : "Недоступен";
            }
            return Subtitle;
        }
    }

    /// <summary>
    /// The level follows the working count whether or not the server is auto: 0 is poor, fewer than
    /// total is fair, otherwise good; it is blank while checking or before any result.
    /// </summary>
    public string DetailLevel => _checking || _availability is null ? "" :
        _availability is { } av ? (av.Working == 0 ? "poor" : av.Working < av.Total ? "fair" : "good") :
        "good";

    public void SetChecking()
    {
        _checking = true;
        OnPropertiesChanged(nameof(Detail), nameof(DetailLevel));
    }

    /// <summary>
    /// Clears the flag set by SetChecking; a later SetChecking hides this result again until the
    /// next one arrives.
    /// </summary>
    public void SetAvailability(Availability availability)
    {
        _checking = false;
        _availability = availability;
        OnPropertiesChanged(nameof(Detail), nameof(DetailLevel));
    }

    /// <summary>Линия-разделитель после этого сервера в списке.</summary>
    public bool ShowSeparator
    {
        get => _showSeparator;
        private set => SetProperty(ref _showSeparator, value);
    }

    /// <summary>
    /// SetProperty raises a change only when the value actually flips.
    /// </summary>
    internal void SetSeparator(bool show) => ShowSeparator = show;

    /// <summary>
    /// Название группы — если имя сервера это подпись между чертами («━━━ Глушилки ━━━»);
    /// <c>null</c> — обычный сервер. Пустая строка — просто линия.
    /// </summary>
    public static string? GroupTitle(string name)
    {
        const string rules = "━─═—–-=_~";
        var s = name.Trim();
        var i = 0;
        while (i < s.Length && rules.IndexOf(s[i]) >= 0) i++;
        // A name made only of stroke characters is a plain line when there are 3 or more and an
        // ordinary server otherwise; an empty name also returns null.
        if (i == s.Length) return i >= 3 ? "" : null;        // только линия

        // This loop cannot run past the start, because the first loop proved that a non-stroke
        // character exists.
        var j = 0;
        while (rules.IndexOf(s[s.Length - 1 - j]) >= 0) j++;

        // A heading needs at least two strokes on each side: "━━ Name ━━" yields "Name", while "━
        // Name ━" yields null.
        return i >= 2 && j >= 2 ? s.Substring(i, s.Length - i - j).Trim() : null;
    }

    /// <summary>Отображаемое имя сервера: без ведущего эмодзи, а одно эмодзи — кодом страны.</summary>
    public static string DisplayNameOf(string name)
    {
        (string? e, string rest) = Emoji.TakeLeading(name);
        // Same rule the constructor applies to DisplayName, for callers that have only a name.
        return rest.Length > 0 ? rest : e is null ? name.Trim() : Emoji.CountryCode(e) ?? e;
    }

    private static string Initial(string name)
    {
        // Returns the first letter or digit, upper-cased, with both halves of a surrogate pair
        // kept; for example, "  x-ray" gives "X", and a name with no letter or digit gives a
        // bullet.
        for (var i = 0; i < name.Length; i++)
            if (char.IsLetterOrDigit(name, i))
                return name.Substring(i, char.IsSurrogatePair(name, i) ? 2 : 1).ToUpperInvariant();
        return "•";
    }
}
