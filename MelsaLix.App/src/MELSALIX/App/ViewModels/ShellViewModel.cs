/*
 * Decides what the window shows (the sign-in page, the subscription picker or the main screen)
 * from the saved AppState, and switches pages as the user signs in, picks a subscription or the
 * session ends. Child view models do not navigate themselves: they receive callbacks into this
 * class for signing in, choosing, ending the session, reconsidering the choice and opening links
 * outside. Each transition changes the shared _state and saves it through StateStore. While the
 * picker is shown, a timer refreshes it every 30 seconds. Opening a link outside turns StaysOnTop
 * off until sign-in or until the window comes back.
 */
using System;
using System.Windows.Threading;
using System.Threading.Tasks;
using MelsaLix.App.Services;
using MelsaLix.Core;
using MelsaLix.Core.Account;
using MelsaLix.Core.Models;
using MelsaLix.Core.Subscriptions;

namespace MelsaLix.App.ViewModels;

/// Корень окна: выбирает, что показать — вход, выбор подписки или главный экран —
/// и сам следит за тем, жив ли сохранённый вход.
[System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
public sealed class ShellViewModel : ObservableObject
{
    /// <summary>
    /// Store, site and timer are null only in sample instances built by the private constructor;
    /// Save and the site calls then do nothing.
    /// </summary>
    private readonly StateStore? _store;
    private readonly SiteClient? _site;
    private readonly AppState _state;
    private readonly DispatcherTimer? _pickerTimer;
    private object _page;
    /// <summary>
    /// Guards re-entry while EndSessionAsync awaits shutdown and logout; a second call in that time
    /// returns at once.
    /// </summary>
    private bool _endingSession;
    /// <summary>
    /// Same kind of guard for ReconsiderAsync, which awaits the tunnel shutdown before showing the
    /// picker.
    /// </summary>
    private bool _reconsidering;
    /// <summary>
    /// MinValue makes the first non-forced picker refresh always pass the gap check.
    /// </summary>
    private DateTimeOffset _pickerAsked = DateTimeOffset.MinValue;

    /// <summary>
    /// UntilSignIn is set by the sign-in page and cleared only by a successful sign-in. UntilBack
    /// is set by the picker and the main screen and cleared in OnWindowActivated.
    /// </summary>
    private enum Aside { None, UntilSignIn, UntilBack }
    private Aside _aside = Aside.None;

    private static readonly TimeSpan PickerRefreshInterval = TimeSpan.FromSeconds(30);
    /// <summary>
    /// A non-forced refresh within 5 seconds of the previous one is skipped, so repeated
    /// activations do not flood the site.
    /// </summary>
    private static readonly TimeSpan PickerActivationGap = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Chaining to the private constructor sets _state from the store before the body reads
    /// _state.Account.
    /// </summary>
    public ShellViewModel(StateStore store, SiteClient site) : this(store.Load())
    {
        _store = store;
        _site = site;
        _site.Preferred = SiteClient.ParseSite(_state.Account?.Site);
        _pickerTimer = new DispatcherTimer { Interval = PickerRefreshInterval };
        // Refreshes only while the picker is the page and the window is shown; an unset
        // IsWindowShown counts as shown.
        _pickerTimer.Tick += (_, _) =>
        {
            if (Page is PickSubscriptionViewModel picker && (IsWindowShown?.Invoke() ?? true))
                _ = RefreshPickerAsync(picker, force: true);
        };
    }
    private ShellViewModel(AppState state) => _state = state;

    public event Action<string, string>? Notice;
    /// Видно ли окно — фоновое обновление не мешает, пока оно перед глазами.
    public Func<bool>? IsWindowShown { get; set; }
    /// <summary>
    /// Read when CreateMain builds a main screen, so it must be set before that screen is created.
    /// </summary>
    public UpdateService? Updates { get; set; }
    public bool ConnectAfterStart { get; set; }

    /// <summary>
    /// False whenever the page is not the main screen.
    /// </summary>
    public bool IsTunnelOn => Main?.State is ConnectionState.Connected or ConnectionState.Connecting;

    public Task<bool> StopTunnelForUpdateAsync() =>
        Main?.StopTunnelForUpdateAsync() ?? Task.FromResult(false);

    public Task ResumeTunnelAsync() => Main?.ReconnectAsync() ?? Task.CompletedTask;

    public object Page
    {
        get => _page;
        // SetProperty returns false for the same page, so the timer is switched only on a real
        // change and runs exactly while the picker is shown.
        private set
        {
            if (SetProperty(ref _page, value) && _pickerTimer is not null)
                _pickerTimer.IsEnabled = value is PickSubscriptionViewModel;
        }
    }
    private MainViewModel? Main => Page as MainViewModel;
    public bool StaysOnTop => _aside == Aside.None;

    /// Окно снова на экране. Если оно уступало место браузеру до возвращения, главный экран
    /// узнаёт об этом; список подписок обновляется в фоне.
    public void OnWindowActivated()
    {
        // Only the UntilBack mode counts as a return; clearing it makes the window stay on top
        // again.
        var returned = _aside == Aside.UntilBack;
        if (returned) SetAside(Aside.None);
        switch (Page)
        {
            case MainViewModel main when returned: main.OnReturned(); break;
            case MainViewModel main: main.OnActivated(); break;
            // After a return from the browser the refresh is forced; plain activations are subject
            // to the 5-second gap.
            case PickSubscriptionViewModel picker: _ = RefreshPickerAsync(picker, force: returned); break;
        }
    }

    public async Task InitializeAsync()
    {
        // Without a saved token the login page is shown, and the auto-connect request is dropped
        // so a later sign-in does not connect.
        if (_state.Account?.Token is not { Length: > 0 })
        {
            ConnectAfterStart = false;
            Page = CreateLogin();
            return;
        }

        // If the route ends on the main screen, ShowMainAsync uses ConnectAfterStart; clearing it
        // afterwards stops a later subscription choice from connecting.
        await RouteAsync(false);
        ConnectAfterStart = false;
    }

    public Task ShutdownAsync() => Main?.ShutdownAsync() ?? Task.CompletedTask;
    public void StopTunnelNow() => Main?.StopTunnelNow();

    /// Подсказку о значке в трее показывают один раз.
    public bool TakeTrayHint()
    {
        // The flag is saved, so the hint appears once across runs, not once per run.
        if (_state.TrayHintShown) return false;
        _state.TrayHintShown = true;
        Save();
        return true;
    }

    /// <summary>
    /// Errors from LoginAsync and GetAccountAsync reach the caller; the API object is disposed in
    /// every case.
    /// </summary>
    private async Task SignInAsync(string login, string password)
    {
        if (_site is null) return;
        var api = _site.CreateApi();

        LoginResponse response;
        try
        {
            response = await api.LoginAsync(login, password);
            AccountSnapshot snapshot;
            try
            {
                // If the account cannot be read, the new session is closed in the background and
                // the error is still thrown, so nothing is saved.
                snapshot = await api.GetAccountAsync(response.Token);
            }
            catch (AccountException)
            {
                // Открытую сессию закрываем, раз войти до конца не вышло.
                _ = LogoutQuietlyAsync(response.Token);
                throw;
            }

            // Site is taken from _site.Preferred after Learn, so it reflects whatever Learn
            // changes there.
            _site.Learn(api);
            _state.LastLogin = login;
            // An empty login in the response falls back to the login the user typed.
            _state.Account = new AccountState
            {
                Login = response.Account.Login.Length > 0 ? response.Account.Login : login,
                Token = response.Token,
                Site = _site.Preferred?.AbsoluteUri,
                Snapshot = snapshot,
                CheckedAt = DateTimeOffset.Now,
            };
            // Другой аккаунт — прежние подписка и выбор сервера к нему не относятся.
            _state.Subscription = null;
            _state.ForgetServerChoice();
            SetAside(Aside.None);
            Save();

            // With justSignedIn true the picker opens without an extra refresh, because the
            // snapshot was just fetched.
            await RouteAsync(true);
        }
        finally
        {
            api.Dispose();
        }
    }

    /// <summary>
    /// Decide takes the snapshot (empty if none), the saved id and the pending choice. NeedsPicker
    /// shows the picker; Auto stores the chosen id; every other kind goes straight to the main
    /// screen.
    /// </summary>
    private async Task RouteAsync(bool justSignedIn)
    {
        // Callers reach this only with an account set: InitializeAsync checks the token, and
        // SignInAsync has just assigned it.
        var account = _state.Account!;
        var choice = SubscriptionChoice.Decide(account.Snapshot ?? new AccountSnapshot(),
            account.SubscriptionId, account.PendingChoice);

        if (choice.Kind == ChoiceKind.NeedsPicker)
        {
            ShowPicker(account, choice, !justSignedIn);
            return;
        }

        if (choice.Kind == ChoiceKind.Auto)
        {
            account.Choose(choice.Subscription!.Id);
            Save();
        }
        await ShowMainAsync(justSignedIn);
    }

    /// <summary>
    /// Called by the picker. A device-limit error aborts with a user message and saves nothing.
    /// Other load errors are logged, and the choice is still applied.
    /// </summary>
    private async Task ChooseSubscriptionAsync(string id)
    {
        // Does nothing without a site, an account, or an id present in the snapshot.
        if (_site is null || _state.Account is not { } account) return;

        var subscription = account.Snapshot?.Find(id);
        if (subscription is null) return;

        SubscriptionState? servers = null;
        try
        {
            // The subscription client is disposed when the try block ends, before the catch
            // handlers run.
            using var client = _site.CreateSubscriptionClient();
            servers = SubscriptionState.From(id, subscription.Url,
                await client.FetchAsync(subscription.Url));
        }
        catch (DeviceLimitException)
        {
            ErrorLog.Write($"Подписка «{subscription.Name}»: панель не пустила это устройство — заняты все места");
            throw new CoreException($"На подписке «{subscription.Name}» только что заняли последнее место. Освободите место или выберите другую подписку.");
        }
        catch (CoreException ex)
        {
            ErrorLog.Write($"Не удалось загрузить подписку «{subscription.Name}» при выборе: {ex.Message}", ex);
        }

        // Computed before Choose overwrites the id. Re-choosing the same id with a failed load
        // keeps the old servers; a new id with a failed load sets Subscription to null.
        var changed = account.SubscriptionId != id;
        account.Choose(id);
        // Свежие серверы — или сброс, если подписка сменилась, а загрузить её не вышло.
        if (servers is not null || changed) _state.Subscription = servers;
        if (changed) _state.ForgetServerChoice();
        Save();

        // ConnectAfterStart is still honoured here if it is set.
        await ShowMainAsync(false);
    }

    /// Главный экран попросил пересмотреть выбор: если подписку нужно выбрать заново,
    /// туннель останавливается и показывается выбор.
    private async Task ReconsiderAsync()
    {
        // Runs only on the main screen, once at a time, with an account present.
        if (_reconsidering || _state.Account is not { } account || Main is not { } main) return;

        var choice = SubscriptionChoice.Decide(account.Snapshot ?? new AccountSnapshot(),
            account.SubscriptionId, account.PendingChoice);
        // For any other decision the main screen stays as it is.
        if (choice.Kind != ChoiceKind.NeedsPicker) return;

        _reconsidering = true;
        try
        {
            // Read before ShutdownAsync, which changes the state.
            var wasOn = main.State is ConnectionState.Connected or ConnectionState.Connecting;
            ErrorLog.Write($"Подписку для этого устройства нужно выбрать заново ({choice.Reason}): «{choice.Subscription?.Name}»");
            await main.ShutdownAsync();
            var picker = ShowPicker(account, choice, false);
            // The tray forwards Notice as a popup; the title says whether the tunnel was running.
            Notice?.Invoke(wasOn ? "VPN отключён" : "Выберите подписку",
                picker.Note ?? "Выберите подписку, по которой будет работать это устройство.");
        }
        finally
        {
            _reconsidering = false;
        }
    }

    /// <summary>
    /// The preselected subscription is the one the decision names, otherwise the saved one.
    /// </summary>
    private PickSubscriptionViewModel ShowPicker(AccountState account, SubscriptionChoice choice, bool refreshNow)
    {
        var picker = new PickSubscriptionViewModel(
            account.Snapshot ?? new AccountSnapshot(),
            account.Login,
            choice.Subscription?.Id ?? account.SubscriptionId,
            choice.Reason,
            ChooseSubscriptionAsync,
            () => EndSessionAsync(null),
            url => OpenOutside(url, Aside.UntilBack),
            FetchAccountAsync);
        Page = picker;
        if (refreshNow) _ = RefreshPickerAsync(picker, force: true);
        return picker;
    }

    private async Task RefreshPickerAsync(PickSubscriptionViewModel picker, bool force)
    {
        // Example: a refresh at 10:00:00 runs, a non-forced one at 10:00:03 is skipped, one at
        // 10:00:06 runs. The time is stamped before the await, so overlapping calls are throttled
        // too.
        if (!force && DateTimeOffset.Now - _pickerAsked < PickerActivationGap) return;
        _pickerAsked = DateTimeOffset.Now;
        await picker.RefreshAsync();
    }

    /// Перечитывает сведения аккаунта с сайта. null — сайта нет или сессия закрыта.
    private async Task<AccountSnapshot?> FetchAccountAsync()
    {
        // Returns null without a site or an account, or on any account error.
        if (_site is null || _state.Account is not { } account) return null;

        try
        {
            using var api = _site.CreateApi();
            var snapshot = await api.GetAccountAsync(account.Token);
            _site.Learn(api);

            account.Site = _site.Preferred?.AbsoluteUri;
            account.Snapshot = snapshot;
            account.CheckedAt = DateTimeOffset.Now;
            Save();
            return snapshot;
        }
        catch (AccountException ex) when (ex.EndsSession)
        {
            // The site already closed the session, so passing the message stops EndSessionAsync
            // from logging out again.
            ErrorLog.Write("Сайт закрыл сессию: " + ex.Message, ex);
            await EndSessionAsync(ex.Message);
            return null;
        }
        catch (AccountException ex)
        {
            // Other account errors leave the saved state untouched.
            ErrorLog.Write("Не удалось обновить аккаунт: " + ex.Message, ex);
            return null;
        }
    }

    /// <summary>
    /// The page is set before InitializeAsync so the main screen is visible while it starts.
    /// </summary>
    private async Task ShowMainAsync(bool justSignedIn)
    {
        var main = CreateMain();
        Page = main;
        await main.InitializeAsync(justSignedIn);
        // If initialization moved away from this screen (ended the session, for example), the
        // auto-connect does not run.
        if (ConnectAfterStart && Page == main)
        {
            ConnectAfterStart = false;
            await main.ReconnectAsync();
        }
    }

    /// <summary>
    /// Stops the tunnel, closes the site session if it ended locally, clears the account,
    /// subscription and server choice, then shows the login page. LastLogin is kept, so the login
    /// field stays filled.
    /// </summary>
    private async Task EndSessionAsync(string? message)
    {
        if (_endingSession) return;
        _endingSession = true;
        try
        {
            if (Main is { } main)
                await main.ShutdownAsync();

            // Сессию закрыл сам сайт, если пришло сообщение, — закрывать её ещё раз незачем.
            if (message is null && _state.Account?.Token is { Length: > 0 } token)
                await LogoutQuietlyAsync(token);

            _state.Account = null;
            _state.Subscription = null;
            _state.ForgetServerChoice();
            Save();
            Page = CreateLogin(message);
        }
        finally
        {
            // Reset in finally, so a failed shutdown does not block later calls.
            _endingSession = false;
        }
    }

    /// Закрывает сессию на сайте; неудача только пишется в журнал.
    private async Task LogoutQuietlyAsync(string token)
    {
        // The logout waits at most 8 seconds; a timeout or CoreException is logged, and other
        // exceptions propagate.
        if (_site is null) return;
        try
        {
            using var api = _site.CreateApi();
            await api.LogoutAsync(token).WithTimeout(TimeSpan.FromSeconds(8));
        }
        catch (Exception ex) when (ex is CoreException or TimeoutException)
        {
            ErrorLog.Write("Не удалось закрыть сессию на сайте при выходе", ex);
        }
    }

    /// <summary>
    /// Links from the login page set UntilSignIn, so the window stays behind until a sign-in
    /// succeeds.
    /// </summary>
    private LoginViewModel CreateLogin(string? message = null) =>
        new(
            (login, password) => SignInAsync(login, password),
            url => OpenOutside(url, Aside.UntilSignIn),
            _site,
            _state.LastLogin,
            message);

    /// <summary>
    /// Save is passed in so the main screen can persist the shared _state itself.
    /// </summary>
    private MainViewModel CreateMain() =>
        new(_state, Save, _site,
            message => EndSessionAsync(message),
            url => OpenOutside(url, Aside.UntilBack),
            () => ReconsiderAsync(),
            Updates);

    private void Save() => _store?.Save(_state);

    /// <summary>
    /// The mode changes only if the link actually opened.
    /// </summary>
    private void OpenOutside(string url, Aside until)
    {
        if (WindowsIntegration.OpenUrl(url))
        {
            _aside = until;
            OnPropertyChanged(nameof(StaysOnTop));
        }
    }

    private void SetAside(Aside aside)
    {
        if (_aside == aside) return;
        _aside = aside;
        OnPropertyChanged(nameof(StaysOnTop));
    }

    /// <summary>
    /// Builds an instance with no store, site or timer, with the given page shown.
    /// </summary>
    internal static ShellViewModel CreateSample(object page) =>
        new(new AppState()) { Page = page };

    internal void ShowSamplePage(object page) => Page = page;
}
