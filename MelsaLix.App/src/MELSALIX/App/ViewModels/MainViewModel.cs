/*
 * Backs the main window. It holds the account, subscription and server-list state shown in the UI,
 * drives the tunnel through a CoreHost, and runs background work from a one-second dispatcher
 * timer. OnTick refreshes traffic while connected, starts CheckAsync once _nextCheck passes and
 * PingAllAsync once _nextPing passes, and re-reads the controller status unless a connect or
 * disconnect is in progress. CheckAsync refreshes the account snapshot from the site. It may end
 * the session or hand off to a subscription picker, and it refetches the server list when that
 * list is stale. Flags such as _isChecking, _isPinging and IsRefreshing stop a second run of the
 * same work from starting while one is in flight.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using MelsaLix.Core;
using MelsaLix.Core.Account;
using MelsaLix.Core.Engine;
using MelsaLix.App.Controls;
using MelsaLix.App.Services;
using MelsaLix.Core.Models;
using MelsaLix.Core.Subscriptions;

namespace MelsaLix.App.ViewModels;

[Obfuscation(Exclude = true, ApplyToMembers = true)]
public sealed class MainViewModel : ObservableObject
{
    /// <summary>
    /// After a check that fully succeeds, the next one is due AccountInterval later. After a failed
    /// account read or server fetch it is due RetryInterval later. A fetched server list older than
    /// ServersInterval counts as stale.
    /// </summary>
    private static readonly TimeSpan AccountInterval = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan ServersInterval = TimeSpan.FromHours(1);
    private static readonly TimeSpan RetryInterval = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Window activation starts a check only if the last one began at least this long ago. For
    /// example, activating 10 s after a check does nothing, while activating after 20 s starts a
    /// new one.
    /// </summary>
    private static readonly TimeSpan ActivationGap = TimeSpan.FromSeconds(15);
    /// <summary>
    /// Delay before reading the account a second time when the first read reports that this device
    /// was dropped. Only a repeated result is acted on.
    /// </summary>
    private static readonly TimeSpan RemovalRecheck = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Persisted application state. Changes to it are written out through Save, which calls the
    /// _save callback.
    /// </summary>
    private readonly AppState _state;
    private readonly Action _save;
    private readonly SiteClient? _site;
    /// <summary>
    /// Called with the site's message when the site ends the session, and with null on sign-out.
    /// </summary>
    private readonly Func<string, Task>? _endSession;
    private readonly Action<string> _openOutside;
    /// <summary>
    /// Called when the user has to pick a subscription. The check that triggered it then stops with
    /// AccountCheck.Left.
    /// </summary>
    private readonly Func<Task>? _reconsider;
    /// <summary>
    /// Null in sample instances, which makes the connect, disconnect, ping and availability methods
    /// return at once.
    /// </summary>
    private readonly CoreHost? _controller;
    /// <summary>
    /// Reset together with _traffic and Speed whenever the connected state flips, so each session
    /// starts counting from zero.
    /// </summary>
    private readonly TrafficMeter _meter = new();
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// Cancelled by ShutdownAsync. This stops new checks and cancels pending delays, pings, device
    /// releases and availability runs.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();

    public ObservableCollection<ServerItemViewModel> Servers { get; } = new();
    public SpeedHistory Speed { get; } = new();

    private ServerItemViewModel? _selectedServer;
    private CoreStatus _status = CoreStatus.Disconnected;
    private TrafficSample _traffic;
    private string? _errorText;
    /// <summary>
    /// Holds the error text the user closed. ApplyStatus will not show the same failure text again
    /// until ConnectAsync clears this field.
    /// </summary>
    private string? _dismissedError;
    private bool _isServersOpen;
    private bool _isAccountMenuOpen;
    private bool _isSubscriptionsOpen;
    private bool _isSettingsOpen;
    private bool _isRefreshing;
    private bool _isBusy;
    /// <summary>
    /// Set while RebuildServers assigns SelectedServer. The setter then skips saving the choice,
    /// closing the sheet and reconnecting.
    /// </summary>
    private bool _suppressReconnect;
    private bool _isChecking;
    private bool _isCheckingAvailability;
    /// <summary>
    /// MaxValue means no check is scheduled. CheckAsync sets it to MaxValue while it runs and sets
    /// a real time when it finishes.
    /// </summary>
    private DateTimeOffset _nextCheck = DateTimeOffset.MaxValue;
    /// <summary>
    /// Start time of the latest check, compared with ActivationGap by OnActivated.
    /// </summary>
    private DateTimeOffset _lastCheck = DateTimeOffset.MinValue;

    /// <summary>
    /// Chains to the private constructor for the commands, the timer and the initial server list,
    /// then stores the services and creates the real CoreHost.
    /// </summary>
    public MainViewModel(
        AppState state,
        Action save,
        SiteClient? site,
        Func<string, Task> endSession,
        Action<string> openOutside,
        Func<Task> reconsider,
        UpdateService updates) : this(state)
    {
        _save = save;
        _site = site;
        _endSession = endSession;
        _openOutside = openOutside;
        _reconsider = reconsider;
        _controller = new CoreHost();
        Updates = updates;
        // All that remains is forwarding version-text changes from the update service so that
        // VersionText re-reads.
        if (updates is null) return;
        updates.PropertyChanged += (_, ev) =>
        {
            if (ev.PropertyName == nameof(UpdateService.VersionText))
                OnPropertyChanged(nameof(VersionText));
        };
    }

    public UpdateService? Updates { get; private set; }

    /// <summary>
    /// Used on its own by CreateSample, which leaves the site, the controller and the callbacks
    /// unset.
    /// </summary>
    private MainViewModel(AppState state)
    {
        _state = state;

        // Started by InitializeAsync and stopped by StopTunnelNow and ShutdownAsync.
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _timer.Tick += (_, _) => OnTick();

        // Toggling is disabled while a connect or disconnect runs and during an availability
        // check. Otherwise it is enabled when a connection can start or is already up or starting,
        // so the same button also disconnects.
        ToggleConnectionCommand = new AsyncRelayCommand(ToggleConnectionAsync,
            () => !_isBusy && !IsCheckingAvailability && (CanConnect || IsConnected || IsConnecting));
        CheckAvailabilityCommand = new AsyncRelayCommand(CheckAvailabilityAsync, () => Servers.Count > 0);
        // With servers present, this opens the list and re-pings when the last ping finished more
        // than 30 s ago. With an empty list, it forces a server fetch that reports errors. In the
        // enable condition && binds tighter than ||, so an empty list is clickable only when the
        // subscription is usable and no fetch is running.
        OpenServersCommand = new RelayCommand(
            () =>
            {
                if (Servers.Count > 0)
                {
                    OpenSheet(servers: true);
                    if (DateTimeOffset.Now - _lastPing > TimeSpan.FromSeconds(30))
                        _ = PingAllAsync();
                }
                else _ = CheckAsync(forceServers: true, silent: false);
            },
            () => Servers.Count > 0 || IsSubscriptionUsable && !IsRefreshing);
        OpenSubscriptionsCommand = new RelayCommand(() => OpenSheet(subscriptions: true), () => HasSubscription);
        OpenSettingsCommand = new RelayCommand(() => OpenSheet(settings: true));
        OpenDevicesCommand = new RelayCommand(() => OpenLink(CurrentSubscription?.DevicesUrl), () => HasDevicesPage);
        ToggleAccountMenuCommand = new RelayCommand(() => IsAccountMenuOpen = !IsAccountMenuOpen);
        CloseOverlaysCommand = new RelayCommand(CloseOverlays);
        SelectSubscriptionCommand = new AsyncRelayCommand<SubscriptionItemViewModel>(SelectSubscriptionAsync);
        // Links from the account snapshot take priority. Without a snapshot the site's own pages
        // are used, and the support link falls back to the fetched subscription's support URL.
        OpenAccountCommand = new RelayCommand(() => OpenLink(Links?.Account ?? _site?.Page("account")));
        RenewCommand = new RelayCommand(() => OpenLink(Links?.Buy ?? _site?.Page("account/buy")));
        SupportCommand = new RelayCommand(() => OpenLink(Links?.Support ?? _state.Subscription?.Info.SupportUrl), () => HasSupport);
        SignOutCommand = new AsyncRelayCommand(() => _endSession?.Invoke(null) ?? Task.CompletedTask);
        // Remembering the text lets ApplyStatus tell a repeat of the same failure apart from a new
        // one.
        DismissErrorCommand = new RelayCommand(() =>
        {
            _dismissedError = ErrorText;
            ErrorText = null;
        });

        // Fills the list from the persisted subscription, so stored servers appear before any
        // network request.
        RebuildServers();
    }

    public ICommand ToggleConnectionCommand { get; }
    public ICommand CheckAvailabilityCommand { get; }
    public ICommand OpenServersCommand { get; }
    public ICommand OpenSubscriptionsCommand { get; }
    public ICommand OpenSettingsCommand { get; }
    public ICommand OpenDevicesCommand { get; }
    public ICommand ToggleAccountMenuCommand { get; }
    public ICommand CloseOverlaysCommand { get; }
    public ICommand SelectSubscriptionCommand { get; }
    public ICommand OpenAccountCommand { get; }
    public ICommand RenewCommand { get; }
    public ICommand SupportCommand { get; }
    public ICommand SignOutCommand { get; }
    public ICommand DismissErrorCommand { get; }

    private AccountSnapshot? Snapshot => _state.Account?.Snapshot;
    private AccountLinks? Links => Snapshot?.Links;

    /// <summary>
    /// Uses the snapshot login when it is non-empty, then the stored login, then an empty string.
    /// </summary>
    public string AccountName => Snapshot?.Account.Login is { Length: > 0 } login ? login : _state.Account?.Login ?? "";
    /// <summary>
    /// An empty name gives "?".
    /// </summary>
    public string AccountInitial => AccountName.Length > 0 ? AccountName.Substring(0, 1).ToUpperInvariant() : "?";
    public string AccountDetail => Snapshot?.Account.Telegram is { Length: > 0 } telegram ? "Telegram " + telegram : "Личный кабинет";

    /// <summary>
    /// Builds new item objects on every read and marks the one whose id matches the stored choice.
    /// With no snapshot it returns an empty list. RaiseAccountChanged re-notifies this property so
    /// the view rebuilds it.
    /// </summary>
    public IReadOnlyList<SubscriptionItemViewModel> Subscriptions => Snapshot?.Subscriptions
        .Select(s => new SubscriptionItemViewModel(s) { IsCurrent = s.Id == _state.Account?.SubscriptionId })
        .ToList() ?? new List<SubscriptionItemViewModel>();

    /// <summary>
    /// Each read wraps a new model picked by the snapshot's Shown for the stored id. The Has… and
    /// Is… properties below each rebuild it.
    /// </summary>
    public SubscriptionItemViewModel? CurrentSubscription
    {
        get
        {
            var model = Snapshot?.Shown(_state.Account?.SubscriptionId);
            return model is null ? null : new SubscriptionItemViewModel(model);
        }
    }

    public bool HasSubscription => CurrentSubscription is not null;
    public bool HasDevicesPage => CurrentSubscription?.HasDevicesPage ?? false;
    public bool HasNoSubscription => !HasSubscription;
    public bool HasSeveralSubscriptions => (Snapshot?.Subscriptions.Count ?? 0) > 1;
    public bool IsSubscriptionUsable => CurrentSubscription?.IsUsable ?? false;
    public bool CanConnect => IsSubscriptionUsable && SelectedServer is not null;

    /// <summary>
    /// Cases are tried in order. A missing subscription comes first, then a disabled one, then an
    /// expired one, so a disabled and expired subscription reports as disabled. A usable
    /// subscription gives an empty string.
    /// </summary>
    public string SubscriptionProblem => CurrentSubscription switch
    {
        null => "На аккаунте пока нет подписки",
        { Model: { Active: false } } => "Подписка отключена",
        { Model: { Expired: true } } => "Подписка закончилась",
        _ => "",
    };

    public string RenewText => HasSubscription ? "Продлить подписку" : "Купить подписку";
    public bool NeedsRenewal => !IsSubscriptionUsable;

    /// <summary>
    /// The separator update and the notifications run for every change. The steps after the early
    /// return apply only to a real user choice.
    /// </summary>
    public ServerItemViewModel? SelectedServer
    {
        get => _selectedServer;
        set
        {
            if (!SetProperty(ref _selectedServer, value)) return;
            UpdateSeparators();
            OnPropertiesChanged(nameof(StatusDetail), nameof(CanConnect), nameof(LocationTitle), nameof(LocationSubtitle), nameof(LocationName));

            // A null value, or an assignment made inside RebuildServers, is neither persisted nor
            // reconnected.
            if (value is null || _suppressReconnect) return;
            _state.SelectedServerId = value.Id;
            _state.SelectedServerName = value.Profile.Name;
            Save();
            IsServersOpen = false;

            // Picking another server while connected reconnects to it. This is skipped while a
            // connect or disconnect is already running.
            if (State == ConnectionState.Connected && !_isBusy)
                _ = ConnectAsync();
        }
    }

    /// <summary>
    /// Without a selected server, the title tells apart a fetch in progress, a usable subscription
    /// whose list failed to load, and no usable subscription.
    /// </summary>
    public string LocationTitle => SelectedServer?.DisplayName
        ?? (IsRefreshing ? "Загружаем локации…" : (IsSubscriptionUsable ? "Локации не загрузились" : "Локации появятся с подпиской"));

    public string LocationSubtitle => SelectedServer?.Subtitle
        ?? (!IsRefreshing && IsSubscriptionUsable ? "Нажмите, чтобы попробовать ещё раз" : "");

    public string ServersCountText
    {
        get
        {
            int count = Servers.Count;
            // An empty list gives an empty string. Otherwise the count is followed by the noun
            // form that Format.Plural picks for that count.
            return count == 0 ? "" : $"{count} {Format.Plural(count, "локация", "локации", "локаций")}";
        }
    }

    public bool IsCheckingAvailability
    {
        get => _isCheckingAvailability;
        private set
        {
            if (!SetProperty(ref _isCheckingAvailability, value)) return;
            OnPropertyChanged(nameof(CheckButtonText));
            // Requery makes the toggle button re-evaluate, because its enable condition reads
            // IsCheckingAvailability.
            CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>
    /// The wording switches once any availability results are held, including results kept across
    /// list rebuilds.
    /// </summary>
    public string CheckButtonText => IsCheckingAvailability
        ? "Проверяем…"
        : (_availability.Count > 0 ? "Проверить снова" : "Проверить доступность");

    public string CheckSummary
    {
        get => _checkSummary;
        private set
        {
            if (SetProperty(ref _checkSummary, value)) OnPropertyChanged(nameof(HasCheckSummary));
        }
    }

    public bool HasCheckSummary => CheckSummary.Length > 0;

    public string CheckLevel
    {
        get => _checkLevel;
        private set => SetProperty(ref _checkLevel, value);
    }

    public bool IsRefreshing
    {
        get => _isRefreshing;
        private set
        {
            if (!SetProperty(ref _isRefreshing, value)) return;
            OnPropertiesChanged(nameof(LocationTitle), nameof(LocationSubtitle));
            CommandManager.InvalidateRequerySuggested();
        }
    }

    public ConnectionState State => _status.State;
    public bool IsConnected => State == ConnectionState.Connected;
    public bool IsConnecting => State == ConnectionState.Connecting;
    public string StatusTitle => State switch
    {
        ConnectionState.Connected => "Подключено",
        ConnectionState.Connecting => "Подключение…",
        ConnectionState.Failed => "Не удалось подключиться",
        _ => "Не подключено",
    };

    /// <summary>
    /// While connected, this shows the server name and the time since _status.Since, and OnTick
    /// re-notifies it every second. A missing Since gives zero elapsed time.
    /// </summary>
    public string StatusDetail => State switch
    {
        ConnectionState.Connected => $"{StatusServerName} · {Format.Elapsed(DateTimeOffset.Now - (_status.Since ?? DateTimeOffset.Now))}",
        ConnectionState.Connecting => StatusServerName,
        ConnectionState.Failed => "Нажмите кнопку, чтобы попробовать снова",
        _ => IsSubscriptionUsable ? "Нажмите, чтобы защитить соединение" : SubscriptionProblem,
    };

    /// <summary>
    /// Finds the status's server in the current list by id. If it is absent, for example after a
    /// rebuild, the display name is derived from the name stored in the status.
    /// </summary>
    private string StatusServerName
        => Servers.FirstOrDefault(s => s.Id == _status.ServerId)?.DisplayName
        ?? ServerItemViewModel.DisplayNameOf(_status.ServerName ?? "");

    public string ConnectHint => State is ConnectionState.Connecting or ConnectionState.Connected ? "Отключить" : "Подключить";

    /// <summary>
    /// While connecting or connected, this names the server the tunnel uses, not the current
    /// selection.
    /// </summary>
    public string? LocationName => State is ConnectionState.Connecting or ConnectionState.Connected
        ? Servers.FirstOrDefault(s => s.Id == _status.ServerId)?.Profile.Name ?? _status.ServerName
        : SelectedServer?.Profile.Name;

    /// <summary>
    /// These show a dash unless connected. The numbers come from the latest meter sample stored by
    /// OnTick.
    /// </summary>
    public string DownText => IsConnected ? Format.Speed(_traffic.DownPerSecond) : "—";
    public string UpText => IsConnected ? Format.Speed(_traffic.UpPerSecond) : "—";
    public string SessionText => IsConnected ? Format.Bytes(_traffic.TotalDown + _traffic.TotalUp) : "—";
    public bool HasSupport
    {
        get
        {
            // Reads the same source as SupportCommand, so the command is enabled exactly when it
            // has a URL to open.
            string? url = Links?.Support ?? _state.Subscription?.Info.SupportUrl;
            return !string.IsNullOrEmpty(url);
        }
    }

    public bool IsServersOpen
    {
        get => _isServersOpen;
        set
        {
            if (SetProperty(ref _isServersOpen, value))
                OnPropertiesChanged(nameof(IsSheetOpen), nameof(IsOverlayOpen));
        }
    }

    public bool IsSubscriptionsOpen
    {
        get => _isSubscriptionsOpen;
        set
        {
            if (SetProperty(ref _isSubscriptionsOpen, value))
                OnPropertiesChanged(nameof(IsSheetOpen), nameof(IsOverlayOpen));
        }
    }

    public bool IsSettingsOpen
    {
        get => _isSettingsOpen;
        private set
        {
            if (SetProperty(ref _isSettingsOpen, value))
                OnPropertiesChanged(nameof(IsSheetOpen), nameof(IsOverlayOpen));
        }
    }

    public bool IsSheetOpen => IsServersOpen || IsSubscriptionsOpen || IsSettingsOpen;
    public bool IsAccountMenuOpen
    {
        get => _isAccountMenuOpen;
        set { if (SetProperty(ref _isAccountMenuOpen, value)) OnPropertyChanged(nameof(IsOverlayOpen)); }
    }
    public bool IsOverlayOpen => IsSheetOpen || IsAccountMenuOpen;
    public string VersionText => Updates?.VersionText ?? $"MELSALIX {Brand.Version}";

    public string? ErrorText
    {
        get => _errorText;
        private set { if (SetProperty(ref _errorText, value)) OnPropertyChanged(nameof(HasError)); }
    }
    public bool HasError => !string.IsNullOrEmpty(ErrorText);

    /// <summary>
    /// A fresh sign-in skips the account refresh and fetches servers with errors shown. It then
    /// schedules the next check, unless a check started meanwhile has already set one. Otherwise a
    /// full silent check runs.
    /// </summary>
    public async Task InitializeAsync(bool justSignedIn)
    {
        // Syncs with the controller first, so a tunnel that is already running shows as such.
        if (_controller is not null) ApplyStatus(_controller.Status);
        _timer.Start();
        // Первая проверка доступности – сразу после входа: не ждём две минуты
        _nextPing = DateTimeOffset.Now;

        if (justSignedIn)
        {
            // Marking the check time now keeps an activation during the fetch from starting
            // another check within ActivationGap.
            _lastCheck = DateTimeOffset.Now;
            bool done = await FetchServersAsync(silent: false);
            if (_nextCheck == DateTimeOffset.MaxValue)
                _nextCheck = DateTimeOffset.Now + (done ? AccountInterval : RetryInterval);
            return;
        }
        await CheckAsync(forceServers: false);
    }

    public void OnReturned() => _ = CheckAsync(forceServers: false);

    public void OnActivated()
    {
        // Throttled by ActivationGap, unlike OnReturned, which always checks.
        if (DateTimeOffset.Now - _lastCheck >= ActivationGap)
            _ = CheckAsync(forceServers: false);
    }

    /// <summary>
    /// Reports whether the tunnel was on or starting, so the caller can decide to call
    /// ReconnectAsync afterwards.
    /// </summary>
    public async Task<bool> StopTunnelForUpdateAsync()
    {
        bool wasOn = State is ConnectionState.Connected or ConnectionState.Connecting;
        if (wasOn) await DisconnectAsync();
        return wasOn;
    }

    /// <summary>
    /// Connects only when a usable subscription and a server exist and no connection is already up
    /// or starting.
    /// </summary>
    public Task ReconnectAsync() => CanConnect && State is not (ConnectionState.Connected or ConnectionState.Connecting) ? ConnectAsync() : Task.CompletedTask;

    /// <summary>
    /// Stops the timer and the tunnel without awaiting anything.
    /// </summary>
    public void StopTunnelNow()
    {
        _timer.Stop();
        _controller?.StopNow();
    }

    /// <summary>
    /// The order matters. The timer stops first so OnTick starts nothing new, then _lifetime is
    /// cancelled so in-flight work ends. The disconnect is then capped at 10 s, with core and
    /// timeout errors logged, and the controller is disposed afterwards.
    /// </summary>
    public async Task ShutdownAsync()
    {
        _timer.Stop();
        _lifetime.Cancel();
        if (_controller is null) return;
        try
        {
            await _controller.DisconnectAsync().WithTimeout(TimeSpan.FromSeconds(10));
        }
        catch (Exception ex) when (ex is CoreException or TimeoutException)
        {
            ErrorLog.Write("Не удалось отключиться при закрытии", ex);
        }
        _controller.Dispose();
    }

    /// <summary>
    /// Returns at once while another check runs or after shutdown.
    /// </summary>
    private async Task CheckAsync(bool forceServers, bool silent = true)
    {
        if (_isChecking || _lifetime.IsCancellationRequested) return;
        _isChecking = true;
        // Clearing _nextCheck keeps OnTick from starting this check again while it is awaiting.
        _nextCheck = DateTimeOffset.MaxValue;
        _lastCheck = DateTimeOffset.Now;
        try
        {
            var account = await RefreshAccountAsync(silent);
            // A Left result returns before rescheduling, so _nextCheck stays at MaxValue until
            // something else starts a check.
            if (account == AccountCheck.Left) return;  // сессию закрыли или подписку выбирают

            bool refreshed = account == AccountCheck.Done;
            // Servers are fetched only after a successful account refresh, or when no list is
            // stored at all. The &= makes a failed fetch count as a failure. Example: account Done
            // and the fetch fails, so refreshed becomes false and the next check is due in 5
            // minutes.
            if (forceServers || AreServersStale())
            {
                if (refreshed || _state.Subscription is null)
                {
                    refreshed &= await FetchServersAsync(silent);
                }
            }
            // No new time is set after shutdown, so the timer never restarts checks.
            if (!_lifetime.IsCancellationRequested)
                _nextCheck = DateTimeOffset.Now + (refreshed ? AccountInterval : RetryInterval);
        }
        finally
        {
            _isChecking = false;
        }
    }

    /// <summary>
    /// Without a site or a signed-in account there is nothing to read, and the result counts as
    /// success.
    /// </summary>
    private async Task<AccountCheck> RefreshAccountAsync(bool silent)
    {
        if (_site is null || _state.Account is not { } account) return AccountCheck.Done;
        try
        {
            using var api = _site.CreateApi();
            var snap = await api.GetAccountAsync(account.Token);
            (bool listed, bool thisDevice) = SubscriptionChoice.Seat(snap.Find(account.SubscriptionId), account.DeviceConfirmed);
            // A true second value from Seat is handled as this device having been dropped from its
            // subscription. The account is read again after RemovalRecheck, and the second answer
            // replaces the first.
            if (thisDevice)
            {
                await Task.Delay(RemovalRecheck, _lifetime.Token);
                snap = await api.GetAccountAsync(account.Token);
                (listed, thisDevice) = SubscriptionChoice.Seat(snap.Find(account.SubscriptionId), account.DeviceConfirmed);
            }
            // Records the site address the API ended up using, so later sessions prefer it.
            _site.Learn(api);
            account.Site = _site.Preferred?.AbsoluteUri;
            account.Snapshot = snap;
            account.CheckedAt = DateTimeOffset.Now;
            // DeviceConfirmed takes the listed flag from the last read.
            account.DeviceConfirmed = listed;

            if (thisDevice)
            {
                ErrorLog.Write($"Сайт больше не видит это устройство на подписке «{snap.Find(account.SubscriptionId)?.Name}»: его отключили");
                account.PendingChoice = ChoiceReason.OutOfSlots;
            }

            // Auto selects the subscription immediately. NeedsPicker hands off to _reconsider, and
            // the check ends as Left.
            var decided = SubscriptionChoice.Decide(snap, account.SubscriptionId, account.PendingChoice);
            if (decided.Kind == ChoiceKind.Auto) account.Choose(decided.Subscription!.Id);

            // Saving and notifying before the picker means the UI and the picker see the new
            // snapshot.
            Save();
            RaiseAccountChanged();

            if (decided.Kind == ChoiceKind.NeedsPicker)
            {
                await (_reconsider?.Invoke() ?? Task.CompletedTask);
                return AccountCheck.Left;
            }
            // Pending place releases run only when no picker is needed.
            await ReleasePlacesAsync(api, account);
            return AccountCheck.Done;
        }
        catch (AccountException ex) when (ex.EndsSession)
        {
            // A session-ending error hands off to _endSession. Other account errors are logged and
            // only shown when the check is not silent.
            ErrorLog.Write("Сайт закрыл сессию: " + ex.Message, ex);
            await (_endSession?.Invoke(ex.Message) ?? Task.CompletedTask);
            return AccountCheck.Left;
        }
        catch (AccountException ex)
        {
            ErrorLog.Write("Не удалось обновить аккаунт: " + ex.Message, ex);
            if (!silent) ErrorText = ex.Message;
            return AccountCheck.Failed;
        }
        catch (OperationCanceledException)
        {
            return AccountCheck.Left;  // закрыли окно: сверять больше нечего
        }
    }

    /// <summary>
    /// Walks a copy because ids are removed during the loop. An id equal to the current
    /// subscription is dropped without a request. A successful release, a place that is already
    /// gone, or an old site that cannot release each remove the id and save. Example: pending [A,
    /// B] with B current: A is released and removed, and B is removed without a call.
    /// </summary>
    private async Task ReleasePlacesAsync(AccountApi api, AccountState account)
    {
        foreach (string id in account.PendingReleases.ToList())
        {
            if (id != account.SubscriptionId)
            {
                try
                {
                    ErrorLog.Write(await api.ReleaseDeviceAsync(account.Token, id, _lifetime.Token)
                        ? $"Место этого устройства на прежней подписке освобождено ({id})"
                        : $"На прежней подписке этого устройства уже нет ({id})");
                }
                catch (AccountException ex) when (ex.Error == AccountError.AddressChanged)
                {
                    ErrorLog.Write("Сайт не умеет освобождать места устройств (старая версия): место на прежней подписке остаётся");
                }
                catch (AccountException ex)
                {
                    // что не вышло – в следующий раз
                    ErrorLog.Write("Не удалось освободить место этого устройства на прежней подписке: " + ex.Message, ex);
                    // Any other account error stops the loop. The failed id and the rest stay
                    // pending for the next check.
                    return;
                }
            }
            account.PendingReleases.Remove(id);
            Save();
        }
    }

    /// <summary>
    /// False when there is no current subscription or it cannot be chosen. True when nothing was
    /// fetched, the fetch belongs to another subscription or URL, the stored format is older, or
    /// the fetch is at least ServersInterval old.
    /// </summary>
    private bool AreServersStale()
    {
        var current = CurrentSubscription;
        if (current is null || !current.CanChoose) return false;
        var fetched = _state.Subscription;
        return fetched is null
            || fetched.SubscriptionId != current.Id
            || fetched.Url != current.Model.Url
            || fetched.Format < SubscriptionState.CurrentFormat
            || DateTimeOffset.Now - fetched.UpdatedAt >= ServersInterval;
    }

    /// <summary>
    /// True means nothing to retry. It is also returned when the fetch is skipped: no site or
    /// account, a fetch already running, no choosable current subscription, or a current
    /// subscription that differs from the account's stored choice.
    /// </summary>
    private async Task<bool> FetchServersAsync(bool silent)
    {
        if (_site is null || _state.Account is not { } account || IsRefreshing) return true;
        var current = CurrentSubscription;
        if (current is null || !current.CanChoose || current.Id != account.SubscriptionId) return true;

        IsRefreshing = true;
        try
        {
            using var client = _site.CreateSubscriptionClient();
            var parsed = await client.FetchAsync(current.Model.Url);
            // Replaces the stored list, persists it, rebuilds the server items and re-notifies the
            // account properties.
            _state.Subscription = SubscriptionState.From(current.Id, current.Model.Url, parsed);
            Save();
            RebuildServers();
            RaiseAccountChanged();
            return true;
        }
        catch (DeviceLimitException)
        {
            ErrorLog.Write($"Подписка «{current.Name}»: панель не пустила это устройство — заняты все места");
            // The flag is cleared before awaiting OnRefusedAsync, because SelectSubscriptionAsync,
            // which a picker opened from there may call, returns early while IsRefreshing is set.
            IsRefreshing = false;
            await OnRefusedAsync(account, current.Id);
            return false;
        }
        catch (CoreException ex)
        {
            ErrorLog.Write($"Не удалось загрузить подписку «{current.Name}»: " + ex.Message, ex);
            if (!silent) ErrorText = ex.Message;
            return false;
        }
        finally
        {
            IsRefreshing = false;
        }
    }

    /// <summary>
    /// Decides whether a device-limit refusal means this device lost its place. It re-reads the
    /// account, and if the site lists this device, the choice is kept. If the site gives no device
    /// details, or the read fails, the choice is kept only when the device was confirmed or a list
    /// for this subscription had been fetched. Otherwise the account is marked FreedSlot,
    /// DeviceConfirmed is cleared, and the picker is requested.
    /// </summary>
    private async Task OnRefusedAsync(AccountState account, string subscriptionId)
    {
        bool hadPlace = account.DeviceConfirmed || _state.Subscription?.SubscriptionId == subscriptionId;
        AccountSubscription? seen = null;
        try
        {
            using var api = _site!.CreateApi();
            var snap = await api.GetAccountAsync(account.Token);
            account.Snapshot = snap;
            account.CheckedAt = DateTimeOffset.Now;
            seen = snap.Find(subscriptionId);
        }
        catch (AccountException ex) when (ex.EndsSession)
        {
            ErrorLog.Write("Сайт закрыл сессию: " + ex.Message, ex);
            await (_endSession?.Invoke(ex.Message) ?? Task.CompletedTask);
            return;
        }
        catch (AccountException ex)
        {
            ErrorLog.Write("Не удалось спросить сайт об устройстве: " + ex.Message, ex);
        }
        if (seen?.Devices?.ThisDevice is true || (seen?.Devices is null && hadPlace))
        {
            Save();
            RaiseAccountChanged();
            return;
        }
        account.PendingChoice = ChoiceReason.FreedSlot;
        account.DeviceConfirmed = false;
        Save();
        await (_reconsider?.Invoke() ?? Task.CompletedTask);
    }

    /// <summary>Выбрать подписку – из списка в окне или с сайта. Тот же путь, что при входе.</summary>
    private async Task SelectSubscriptionAsync(SubscriptionItemViewModel? item)
    {
        // The sheet is closed even when the item chosen is the current one, and then nothing else
        // happens.
        if (item is null || !item.CanChoose || _site is null
            || _state.Account is not { } account || IsRefreshing) return;

        IsSubscriptionsOpen = false;
        if (item.Id == account.SubscriptionId) return;

        IsRefreshing = true;
        ParsedSubscription parsed;
        try
        {
            // страницу – до переключения: неудачная попытка не должна оставить устройство
            // подключённым к другой подписке
            using var client = _site.CreateSubscriptionClient();
            parsed = await client.FetchAsync(item.Model.Url);
        }
        catch (CoreException ex)
        {
            // For a device-limit refusal, the shown message explains the full subscription and the
            // log omits the exception. A silent check is then started to refresh the account
            // state.
            ErrorLog.Write($"Не удалось перейти на подписку «{item.Name}»: " + ex.Message, ex is DeviceLimitException ? null : ex);
            ErrorText = ex is DeviceLimitException
                ? $"На подписке «{item.Name}» заняты все места. Отключите одно из устройств в личном кабинете или выберите другую подписку."
                : ex.Message;
            if (ex is DeviceLimitException) _ = CheckAsync(forceServers: false);  // отметить, что все заняты
            return;
        }
        finally
        {
            IsRefreshing = false;
        }

        // Any running tunnel is stopped before the subscription changes, since its server belongs
        // to the old list.
        if (State is ConnectionState.Connected or ConnectionState.Connecting)
            await DisconnectAsync();

        // The server choice is forgotten, so the rebuild selects the default server of the new
        // list. The follow-up check refreshes the account snapshot for the new choice.
        account.Choose(item.Id);
        _state.Subscription = SubscriptionState.From(item.Id, item.Model.Url, parsed);
        _state.ForgetServerChoice();
        Save();
        RebuildServers();
        RaiseAccountChanged();
        _ = CheckAsync(forceServers: false);
    }

    /// <summary>
    /// A profile whose name is a group title starts a new group and is not listed itself. Later
    /// profiles belong to that group. Example: [title X, a, b, title Y, c] puts a and b in X and c
    /// in Y. Profiles before any title have no group.
    /// </summary>
    private void RebuildServers()
    {
        _suppressReconnect = true;
        try
        {
            Servers.Clear();
            ServerGroup? group = null;
            foreach (var profile in _state.Subscription?.Servers ?? new List<ServerProfile>())
            {
                if (ServerItemViewModel.GroupTitle(profile.Name) is { } title)
                {
                    group = new ServerGroup(title, profile.Description);
                    continue;
                }
                Servers.Add(new ServerItemViewModel(profile, group));
            }

            // Restores the saved choice by id, then by stored name. A name match rewrites the
            // stored id. With no match, DefaultServer is used.
            var match = Servers.FirstOrDefault(s => s.Id == _state.SelectedServerId)
                        ?? (_state.SelectedServerName is { } n ? Servers.FirstOrDefault(s => s.Profile.Name == n) : null);
            if (match is not null) _state.SelectedServerId = match.Id;
            SelectedServer = match ?? DefaultServer();
        }
        finally
        {
            _suppressReconnect = false;
        }

        // The new item objects get the cached pings and availability. If any endpoint has no ping
        // yet and pinging is enabled, meaning InitializeAsync has run, a ping is due immediately.
        UpdateSeparators();
        ApplyPings();
        foreach (var server in Servers)
            if (_availability.TryGetValue(server.Id, out var value)) server.SetAvailability(value);
        if (Servers.SelectMany(s => s.Endpoints).Any(e => !_pings.ContainsKey(PingKey(e))) && _nextPing != DateTimeOffset.MaxValue)
            _nextPing = DateTimeOffset.Now;
        OnPropertiesChanged(nameof(ServersCountText), nameof(CanConnect));
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// A separator follows item i only when the next item is in the same group object and neither
    /// item is selected. Example: three items in one group with the second selected show no
    /// separators.
    /// </summary>
    private void UpdateSeparators()
    {
        for (int i = 0; i < Servers.Count; i++)
        {
            var next = i + 1 < Servers.Count ? Servers[i + 1] : null;
            bool last = next is null || !ReferenceEquals(next.Group, Servers[i].Group);
            Servers[i].SetSeparator(!last && !ReferenceEquals(Servers[i], SelectedServer) && !ReferenceEquals(next, SelectedServer));
        }
    }

    /// <summary>
    /// MaxValue disables pinging until InitializeAsync sets it. _lastPing is read by
    /// OpenServersCommand.
    /// </summary>
    private DateTimeOffset _nextPing = DateTimeOffset.MaxValue;
    private DateTimeOffset _lastPing = DateTimeOffset.MinValue;
    private bool _isPinging;
    private static readonly TimeSpan PingInterval = TimeSpan.FromMinutes(2);
    /// <summary>
    /// Keyed by "host:port". A null result from the probe is stored as well, which marks the
    /// endpoint as measured.
    /// </summary>
    private readonly Dictionary<string, int?> _pings = new();

    /// <summary>
    /// The next run is scheduled before probing starts. Distinct endpoints are probed with at most
    /// eight in flight, and results are stored only after all finish. On cancellation nothing is
    /// stored and the servers are left as they were.
    /// </summary>
    private async Task PingAllAsync()
    {
        if (_controller is null || _isPinging || Servers.Count == 0) return;
        _isPinging = true;
        _nextPing = DateTimeOffset.Now + PingInterval;
        try
        {
            var endpoints = Servers.SelectMany(s => s.Endpoints).Distinct().ToList();
            using var gate = new SemaphoreSlim(8);
            async Task<(string Key, int? Ms)> Measure((string Host, int Port) e)
            {
                await gate.WaitAsync(_lifetime.Token);
                try
                {
                    string key = PingKey(e);
                    int? ms = await LatencyProbe.PingAsync(e.Host, e.Port, _lifetime.Token);
                    return (key, ms);
                }
                finally { gate.Release(); }
            }
            foreach (var (key, ms) in await Task.WhenAll(endpoints.Select(Measure)))
                _pings[key] = ms;
            _lastPing = DateTimeOffset.Now;
            ApplyPings();
        }
        catch (OperationCanceledException) { }
        finally
        {
            _isPinging = false;
        }
    }

    /// <summary>
    /// A server shows the lowest value among its measured endpoints. LINQ's Min skips nulls and
    /// gives null only when every value is null. A server with no measured endpoint keeps its
    /// previous value.
    /// </summary>
    private void ApplyPings()
    {
        foreach (var server in Servers)
        {
            var measured = server.Endpoints.Where(e => _pings.ContainsKey(PingKey(e))).Select(e => _pings[PingKey(e)]).ToList();
            if (measured.Count > 0) server.SetPing(measured.Min());
        }
    }

    private static string PingKey((string Host, int Port) endpoint) => $"{endpoint.Host}:{endpoint.Port}";

    /// <summary>
    /// Replaced as a whole by each run. Kept by server id, so the results survive list rebuilds.
    /// </summary>
    private Dictionary<string, Availability> _availability = new();
    private string _checkSummary = "";
    private string _checkLevel = "";

    /// <summary>
    /// Stops any tunnel first, marks every item as checking, checks a snapshot of the profiles, and
    /// then applies the results by id. A server with no result is cleared. The level is good when
    /// all servers work, fair when some do, and poor when none do. Example: 8 of 9 working gives
    /// fair.
    /// </summary>
    private async Task CheckAvailabilityAsync()
    {
        if (_controller is null || IsCheckingAvailability || Servers.Count == 0) return;
        IsCheckingAvailability = true;
        CheckLevel = "";
        CheckSummary = State is ConnectionState.Connected or ConnectionState.Connecting
            ? "VPN отключён на время проверки…"
            : "Проверяем подключение к каждой локации…";
        try
        {
            if (State is ConnectionState.Connected or ConnectionState.Connecting)
                await DisconnectAsync();

            var servers = Servers.ToList();
            foreach (var s in servers) s.SetChecking();

            var result = await AvailabilityCheck.RunAsync(servers.Select(s => s.Profile).ToList(), _lifetime.Token);
            _availability = result.ToDictionary(pair => pair.Key, pair => pair.Value);
            foreach (var server in Servers)
                server.SetAvailability(_availability.TryGetValue(server.Id, out var value) ? value : null);

            int ok = Servers.Count(s => _availability.TryGetValue(s.Id, out var a) && a.IsAvailable);
            CheckLevel = ok == Servers.Count ? "good" : ok > 0 ? "fair" : "poor";
            CheckSummary = $"{Format.Plural(ok, "Работает", "Работают", "Работают")} {ok} из {Servers.Count} "
                         + Format.Plural(Servers.Count, "локации", "локаций", "локаций");
        }
        catch (CoreException ex)
        {
            // On failure every item's result is cleared, and the summary shows the error.
            ErrorLog.Write("Проверка доступности не удалась: " + ex.Message, ex);
            foreach (var s in Servers) s.SetAvailability(null);
            CheckLevel = "poor";
            CheckSummary = "Проверить не удалось: " + ex.Message;
        }
        catch (OperationCanceledException) { }
        finally
        {
            IsCheckingAvailability = false;
        }
    }

    /// <summary>
    /// Prefers an auto entry in a Wi-Fi group, then any auto entry, then the first server. Returns
    /// null when the list is empty.
    /// </summary>
    private ServerItemViewModel? DefaultServer()
        => Servers.FirstOrDefault(s => s.IsAuto && (s.Group?.IsWifi ?? false))
           ?? Servers.FirstOrDefault(s => s.IsAuto)
           ?? Servers.FirstOrDefault();

    private Task ToggleConnectionAsync() => State is ConnectionState.Connected or ConnectionState.Connecting
        ? DisconnectAsync()
        : ConnectAsync();

    /// <summary>
    /// Shows Connecting at once and clears the current and dismissed errors, so a new failure will
    /// be shown. _isBusy keeps OnTick from overwriting this interim status with the controller's
    /// until the await ends.
    /// </summary>
    private async Task ConnectAsync()
    {
        if (_controller is null) return;
        var server = SelectedServer?.Profile;
        if (server is null)
        {
            ErrorText = "Выберите локацию";
            return;
        }

        _isBusy = true;
        _dismissedError = null;
        ErrorText = null;
        ApplyStatus(new CoreStatus(ConnectionState.Connecting, server.Id, server.Name, DateTimeOffset.Now, null));

        try
        {
            await _controller.ConnectAsync(server, _state.Options);
            ApplyStatus(_controller.Status);
        }
        catch (CoreException ex)
        {
            // A failure becomes a Failed status that carries the message, and the message is also
            // shown.
            ErrorText = ex.Message;
            ApplyStatus(new CoreStatus(ConnectionState.Failed, server.Id, server.Name, DateTimeOffset.Now, ex.Message));
        }
        finally
        {
            _isBusy = false;
            CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>
    /// On error the last known status stays, because only success re-reads the controller.
    /// </summary>
    private async Task DisconnectAsync()
    {
        if (_controller is null) return;
        _isBusy = true;
        try
        {
            await _controller.DisconnectAsync();
            ApplyStatus(_controller.Status);
        }
        catch (CoreException ex)
        {
            ErrorLog.Write("Не удалось отключиться: " + ex.Message, ex);
            ErrorText = ex.Message;
        }
        finally
        {
            _isBusy = false;
            CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>
    /// Runs every second. The checks and pings started here are not awaited and rely on their own
    /// guards.
    /// </summary>
    private void OnTick()
    {
        if (IsConnected)
        {
            OnPropertyChanged(nameof(StatusDetail));
            if (_meter.Read(_state.Options.AdapterName) is { } sample)
            {
                _traffic = sample;
                Speed.Push(sample.DownPerSecond, sample.UpPerSecond);
                OnPropertiesChanged(nameof(DownText), nameof(UpText), nameof(SessionText));
            }
        }

        if (DateTimeOffset.Now >= _nextCheck) _ = CheckAsync(forceServers: false);
        if (DateTimeOffset.Now >= _nextPing) _ = PingAllAsync();

        // Skipped while busy, so the status set by ConnectAsync is not replaced mid-operation.
        if (_controller is null || _isBusy) return;
        ApplyStatus(_controller.Status);
    }

    /// <summary>
    /// Status-change notifications fire only when the status compares unequal to the previous one.
    /// A Failed status shows its error unless it matches the text the user dismissed.
    /// </summary>
    private void ApplyStatus(CoreStatus status)
    {
        bool changed = status != _status;
        bool wasConnected = IsConnected;

        _status = status;
        if (status is not null && status.State == ConnectionState.Failed && status.Error is { } error && error != _dismissedError)
            ErrorText = error;

        // Entering or leaving Connected restarts the meter and clears the speed history and the
        // traffic figures.
        if (wasConnected != IsConnected)
        {
            _meter.Reset();
            _traffic = default;
            Speed.Clear();
            OnPropertiesChanged(nameof(DownText), nameof(UpText), nameof(SessionText));
        }
        if (changed)
        {
            RaiseStatusChanged();
            CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>
    /// Opening one sheet closes the others and the account menu.
    /// </summary>
    private void OpenSheet(bool servers = false, bool subscriptions = false, bool settings = false)
    {
        IsAccountMenuOpen = false;
        IsServersOpen = servers;
        IsSubscriptionsOpen = subscriptions;
        IsSettingsOpen = settings;
    }
    private void CloseOverlays()
    {
        IsServersOpen = false;
        IsSubscriptionsOpen = false;
        IsSettingsOpen = false;
        IsAccountMenuOpen = false;
    }

    private void OpenLink(string? url)
    {
        IsAccountMenuOpen = false;
        _openOutside?.Invoke(url!);
    }

    /// <summary>
    /// File access errors are logged and shown rather than thrown. Other exceptions propagate.
    /// </summary>
    private void Save()
    {
        try
        {
            _save?.Invoke();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ErrorLog.Write(@"Не удалось сохранить data\state.bin", ex);
            ErrorText = "Не удалось сохранить настройки в папку data рядом с программой: " + ex.Message;
        }
    }

    /// <summary>
    /// Lists every property derived from _status or _traffic.
    /// </summary>
    private void RaiseStatusChanged() => OnPropertiesChanged(
        nameof(State), nameof(IsConnected), nameof(IsConnecting),
        nameof(StatusTitle), nameof(StatusDetail), nameof(ConnectHint), nameof(LocationName),
        nameof(DownText), nameof(UpText), nameof(SessionText));

    /// <summary>
    /// Lists every property derived from the account snapshot or the current subscription.
    /// </summary>
    private void RaiseAccountChanged() => OnPropertiesChanged(
        nameof(AccountName), nameof(AccountInitial), nameof(AccountDetail),
        nameof(Subscriptions), nameof(CurrentSubscription),
        nameof(HasSubscription), nameof(HasNoSubscription), nameof(HasSeveralSubscriptions),
        nameof(IsSubscriptionUsable), nameof(CanConnect), nameof(SubscriptionProblem), nameof(RenewText), nameof(NeedsRenewal),
        nameof(StatusDetail), nameof(HasSupport), nameof(LocationTitle), nameof(LocationSubtitle), nameof(HasDevicesPage));

    /// <summary>
    /// Sample helpers that feed a status or a traffic sample straight into the view without a
    /// controller.
    /// </summary>
    internal void ShowSampleStatus(ConnectionState state, DateTimeOffset since)
    {
        var server = SelectedServer?.Profile;
        ApplyStatus(new CoreStatus(state, server?.Id, server?.Name, since, null));
        OnPropertyChanged(nameof(StatusDetail));
    }

    internal void ShowSampleTraffic(TrafficSample sample)
    {
        _traffic = sample;
        OnPropertiesChanged(nameof(DownText), nameof(UpText), nameof(SessionText));
    }

    /// <summary>
    /// Builds a view model without site or controller, then sets backing fields directly, bypassing
    /// the setters, to stage each scenario. An unknown scenario leaves the plain initial state.
    /// </summary>
    internal static MainViewModel CreateSample(string scenario, AppState state)
    {
        var vm = new MainViewModel(state);
        var server = vm.SelectedServer?.Profile;

        switch (scenario)
        {
            case "home-connected":
                vm._status = new(ConnectionState.Connected, server?.Id, server?.Name, DateTimeOffset.Now.AddMinutes(-72).AddSeconds(-14), null);
                // Values are in megabits per second. Multiplying by 125,000 gives bytes per
                // second, so 2.1 becomes 262,500.
                double[] speeds = { 2.1, 3.4, 5.2, 4.8, 9.6, 14.2, 12.8, 30.4, 44.1, 38.0, 25.5, 12.0, 8.4, 6.1, 15.3, 22.8, 41.0, 61.5, 58.2, 47.7, 33.9, 21.4, 18.8, 26.3, 35.1, 29.6, 24.2, 19.5, 31.7, 52.4, 70.3, 66.1, 49.8, 37.2, 28.4, 22.9, 34.6, 45.3, 38.8, 31.4 };
                for (int i = 0; i < speeds.Length; i++)
                    vm.Speed.Push(speeds[i] * 125_000, (1.2 + 0.8 * Math.Sin(i / 3.0)) * 125_000);
                vm._traffic = new TrafficSample(3.925e6, 212_500, 1_480_000_000L, 96_000_000L);
                break;
            case "home-connecting":
                vm._status = new(ConnectionState.Connecting, server?.Id, server?.Name, DateTimeOffset.Now, null);
                break;
            case "home-error":
                vm._status = new(ConnectionState.Failed, server?.Id, server?.Name, DateTimeOffset.Now, null);
                vm._errorText = "Сервер не ответил за 20 секунд. Попробуйте другую локацию.";
                break;
            case "home-check":
            case "home-servers":
            case "home-checking":
                vm._isServersOpen = true;
                int[] pings = { 48, 41, 63, 37, 142, 39, 118, 230, 74 };
                // Pings cycle through the array by index. The item at index 5 gets null.
                for (int i = 0; i < vm.Servers.Count; i++) vm.Servers[i].SetPing(i == 5 ? null : pings[i % pings.Length]);
                if (scenario == "home-checking")
                {
                    vm._isCheckingAvailability = true;
                    vm._checkSummary = "VPN отключён на время проверки…";
                    foreach (var s in vm.Servers) s.SetChecking();
                }
                else if (scenario == "home-check")
                {
                    vm._checkSummary = "Работают 8 из 9 локаций";
                    vm._checkLevel = "fair";
                    // Availability samples cycle by index the same way and are also stored in
                    // _availability, so CheckButtonText sees results.
                    var samples = new[]
                    {
                        new Availability(8, 8), new Availability(1, 1), new Availability(1, 1),
                        new Availability(1, 1), new Availability(1, 1), new Availability(2, 3),
                        new Availability(1, 1), new Availability(0, 1), new Availability(1, 1),
                    };
                    for (int i = 0; i < vm.Servers.Count; i++)
                    {
                        vm._availability[vm.Servers[i].Id] = samples[i % samples.Length];
                        vm.Servers[i].SetAvailability(samples[i % samples.Length]);
                    }
                }
                break;
            case "home-menu": vm._isAccountMenuOpen = true; break;
            case "home-update":
                vm.Updates = UpdateService.CreateSample("0.2.0");
                vm._isAccountMenuOpen = true;
                break;
            case "home-settings-update":
                vm.Updates = UpdateService.CreateSample("0.2.0");
                vm._isSettingsOpen = true;
                break;
            case "home-subscriptions":
                vm._isSubscriptionsOpen = true;
                break;
            case "home-settings":
                vm._isSettingsOpen = true;
                break;
        }

        return vm;
    }

    /// <summary>
    /// Done means the refresh succeeded or was not needed. Failed means the site could not be read,
    /// and the caller retries sooner. Left means the session ended, a picker took over, or shutdown
    /// cancelled the work, so no follow-up is scheduled.
    /// </summary>
    private enum AccountCheck
    {
        Done,
        Failed,
        Left,
    }
}
