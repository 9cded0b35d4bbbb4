namespace MelsaLix.Core.Subscriptions;

/// <summary>
/// The panel refused this device: the subscription's places are all taken by other devices
/// (HTTP 403 with the header <c>x-hwid-limit: true</c>).
/// </summary>
public sealed class DeviceLimitException : CoreException
{
    public DeviceLimitException()
        : base("На подписке заняты все места для устройств. Отключите одно из устройств в личном кабинете или выберите другую подписку.")
    {
    }
}
