/*
 * Turns one AccountSubscription into the texts and flags for a row of the subscription list. The
 * full and ending-soon flags are true only for usable subscriptions, so dead rows show neither.
 */
using MelsaLix.App.Services;
using MelsaLix.Core.Account;

namespace MelsaLix.App.ViewModels;

/// Строка списка подписок: срок, оставшиеся дни и места для устройств.
[System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
public sealed class SubscriptionItemViewModel
{
    public SubscriptionItemViewModel(AccountSubscription model) => Model = model;

    public AccountSubscription Model { get; }

    public string Id => Model.Id;
    public string Name => Model.Name.Length > 0 ? Model.Name : "Подписка";
    public bool IsUsable => Model.IsUsable;
    public bool CanChoose => Model.CanChoose;
    public bool IsFull => Model.IsUsable && Model.IsFull;
    public bool IsCurrent { get; init; }
    /// <summary>
    /// Seven days or fewer counts as ending soon: DaysLeft 7 gives true, 8 gives false.
    /// </summary>
    public bool IsEndingSoon => Model.IsUsable && Model.DaysLeft <= 7;
    public bool IsDead => !Model.IsUsable;

    /// <summary>
    /// The arms are checked in order: disabled first, then expired with or without a date, then
    /// dated, else indefinite.
    /// </summary>
    public string Detail => Model switch
    {
        { Active: false } => "Отключена",
        { Expired: true, ExpiresAtUtc: { } expired } => "Истекла " + Format.ShortDate(expired),
        { Expired: true } => "Истекла",
        { ExpiresAtUtc: { } expires } => "до " + Format.ShortDate(expires) + " · " + Left,
        _ => "Бессрочная",
    };

    /// <summary>
    /// Zero or fewer days shows the last-day text; 3 gives "3" followed by the plural form
    /// Format.Plural picks.
    /// </summary>
    public string Left => Model.DaysLeft > 0
        ? $"{Model.DaysLeft} {Format.Plural(Model.DaysLeft, "день", "дня", "дней")}"
        : "последний день";

    public string DevicesText
    {
        get
        {
            var model = Model;
            if (model is null) return "Без лимита устройств";
            // An empty result hides the row's device line through HasDevices.
            if (model.DeviceLimit is not { } limit || !model.IsUsable) return "";

            // When the model is limited and counts are known, it shows used of limit, and notes
            // when this device is among them.
            if (model.IsLimited && model.Devices is { } devices)
            {
                if (IsFull) return $"Заняты все места: {devices.Used} из {model.DeviceLimit}";
                return devices.ThisDevice
                    ? $"Устройства: {devices.Used} из {model.DeviceLimit}, включая это"
                    : $"Устройства: {devices.Used} из {model.DeviceLimit}";
            }

            // Limit 3 without counts gives "до 3" plus the plural form. A limit of 0 or less falls
            // through to the unlimited texts.
            if (limit > 0)
                return $"до {limit} {Format.Plural(limit, "устройства", "устройств", "устройств")}";

            if (!model.IsLimited && model.Devices is { Used: > 0 } used)
                return $"Устройства: {used.Used} · без лимита";

            return "Без лимита устройств";
        }
    }

    public bool HasDevices => DevicesText.Length > 0;
    public string DevicesUrl => Model.DevicesUrl;
    public bool HasDevicesPage => !string.IsNullOrEmpty(DevicesUrl);
}
