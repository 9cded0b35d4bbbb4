/*
 * Drives the subscription-choice screen: it turns an AccountSnapshot into an ordered list of
 * items, picks a default selection and builds a one-line note on why the choice was opened.
 * Continue either opens a page to free a slot when the selection is full or calls the injected
 * choose callback. On a CoreException it shows the message and re-reads the account through the
 * refresh callback. RefreshAsync can also be called from outside while the screen is open, and
 * every rebuild goes through Update, which keeps the prior pick when it can. CreateSample uses the
 * private constructor alone, which leaves every callback null so the commands do nothing.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Input;
using MelsaLix.App.Services;
using MelsaLix.Core;
using MelsaLix.Core.Account;

namespace MelsaLix.App.ViewModels;

/// <summary>
/// Экран выбора подписки.
/// </summary>
[Obfuscation(Exclude = true, ApplyToMembers = true)]   // имена членов — контракт с WPF-биндингами
public sealed class PickSubscriptionViewModel : ObservableObject
{
    /// <summary>
    /// These are null only for instances built through CreateSample, and every use checks for null.
    /// </summary>
    private readonly Func<string, Task>? _choose;
    private readonly Func<Task>? _signOut;
    private readonly Action<string>? _openOutside;
    private readonly Func<Task<AccountSnapshot>>? _refresh;
    private readonly ChoiceReason _reason;
    /// <summary>
    /// Kept fixed from construction, so the note always describes the subscription the device was
    /// on, even after the selection moves.
    /// </summary>
    private readonly string? _reasonId;
    private SubscriptionItemViewModel? _selected;
    private AccountLinks? _links;
    private string? _note;
    private string? _errorText;
    private bool _isBusy;
    private bool _isRefreshing;
    /// <summary>
    /// True while Update assigns Selected, so a reselection after a failed Continue does not wipe
    /// the error text just shown.
    /// </summary>
    private bool _updating;

    public PickSubscriptionViewModel(AccountSnapshot snapshot, string login, string? chosenId,
        ChoiceReason reason, Func<string, Task> choose, Func<Task> signOut,
        Action<string> openOutside, Func<Task<AccountSnapshot>> refresh)
        : this(snapshot, login, chosenId, reason)
    {
        _choose = choose;
        _signOut = signOut;
        _openOutside = openOutside;
        _refresh = refresh;
    }

    private IReadOnlyList<SubscriptionItemViewModel> _items = Array.Empty<SubscriptionItemViewModel>();

    private PickSubscriptionViewModel(AccountSnapshot snapshot, string login, string? chosenId, ChoiceReason reason)
    {
        _reason = reason;
        _reasonId = chosenId;
        // Falls back to the login argument when the snapshot carries an empty login.
        AccountName = string.IsNullOrEmpty(snapshot.Account.Login) ? login : snapshot.Account.Login;

        // Enabled for a full subscription as well, because there the command opens a page to free
        // a slot instead of choosing.
        ContinueCommand = new AsyncRelayCommand(ContinueAsync,
            () => !IsBusy && Selected is { } s && (s.CanChoose || s.IsFull));
        SignOutCommand = new AsyncRelayCommand(() => _signOut?.Invoke() ?? Task.CompletedTask, () => !IsBusy);

        // Runs after the reason fields and commands are assigned, because Update reads _reason and
        // _reasonId.
        Update(snapshot, chosenId);
    }

    /// <summary>На кого вошли.</summary>
    public string AccountName { get; }

    public IReadOnlyList<SubscriptionItemViewModel> Items
    {
        get => _items;
        private set => SetProperty(ref _items, value);
    }

    public SubscriptionItemViewModel? Selected
    {
        get => _selected;
        set
        {
            // Мёртвую подписку не выбирают: в списке она только для просмотра.
            if (value is { IsDead: true })
            {
                OnPropertyChanged();   // вернуть выделение в ListBox на прежнее место
                return;
            }
            if (SetProperty(ref _selected, value))
            {
                if (!_updating) ErrorText = null;
                // The button text, the hint and the commands' CanExecute all depend on the
                // selected item, so all of them are refreshed.
                OnPropertiesChanged(nameof(PrimaryText), nameof(Hint), nameof(HasHint));
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }

    /// <summary>Почему снова выбор — что сейчас значит эта подписка.</summary>
    public string? Note
    {
        get => _note;
        private set { if (SetProperty(ref _note, value)) OnPropertyChanged(nameof(HasNote)); }
    }

    public bool HasNote => !string.IsNullOrEmpty(Note);

    /// <summary>Текст кнопки: на занятой целиком подписке она ведёт освобождать место.</summary>
    public string PrimaryText =>
        IsBusy ? "Подключаем…" : Selected is { IsFull: true } ? "Освободить место" : "Продолжить";

    /// <summary>Подсказка про чужие устройства — только когда подписка занята целиком.</summary>
    public string? Hint =>
        Selected is { IsFull: true }
            ? "Отключите в личном кабинете одно из устройств этой подписки — его место займёт это устройство. Список здесь обновится сам."
            : null;

    public bool HasHint => Hint is not null;

    public string? ErrorText
    {
        get => _errorText;
        private set { if (SetProperty(ref _errorText, value)) OnPropertyChanged(nameof(HasError)); }
    }

    public bool HasError => !string.IsNullOrEmpty(ErrorText);

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            // While busy, PrimaryText shows progress and both commands are disabled, so both are
            // re-evaluated.
            if (SetProperty(ref _isBusy, value))
            {
                OnPropertyChanged(nameof(PrimaryText));
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }

    public ICommand ContinueCommand { get; }
    public ICommand SignOutCommand { get; }

    /// <summary>Перечитать состояние пока открыт выбор — когда другое устройство освобождает место, список должен это увидеть.</summary>
    public async Task RefreshAsync()
    {
        // Returns at once during a choose or another refresh, so the caller gets no new data then;
        // an exception from the callback still propagates after the flag is reset in finally.
        if (_refresh is null || IsBusy || _isRefreshing) return;
        _isRefreshing = true;   // пока не вернулся ответ на этот — новый не начинать
        try
        {
            var fresh = await _refresh();
            // IsBusy is checked again after the await because a Continue may have started
            // meanwhile; passing the current Id lets the user's pick survive the rebuild.
            if (fresh is not null && !IsBusy) Update(fresh, Selected?.Id);
        }
        finally { _isRefreshing = false; }
    }

    private async Task ContinueAsync()
    {
        // Falls back to the account link from the last snapshot when the full subscription has no
        // devices URL of its own.
        if (Selected is { IsFull: true } full)
        {
            // Свободных мест на подписке нет — одно из устройств отключают
            // в личном кабинете, и тогда поместится это.
            _openOutside?.Invoke(full.DevicesUrl ?? _links?.Account!);
            return;
        }

        // An item that is neither full nor choosable, or a missing callback, ends here with no
        // effect.
        if (Selected is not { CanChoose: true } s || _choose is null) return;

        // Set before the await so both buttons disable and any RefreshAsync started meanwhile
        // returns early.
        IsBusy = true;
        ErrorText = null;
        try
        {
            await _choose(s.Id);
            return;   // вошли — окно закроется само
        }
        catch (CoreException ex)
        {
            ErrorText = ex.Message;
        }
        finally { IsBusy = false; }

        // Выбрать не удалось — перечитаем состояние.
        await RefreshAsync();
    }

    /// <summary>
    /// Rebuilds the list from a snapshot. The sort is stable, so usable subscriptions come first
    /// and each half keeps the snapshot's order. The selection falls back in this order: the keepId
    /// item unless it is dead, a choosable item this device is on, any choosable item, then a full
    /// one, and null if none match. For example, with [A choosable, B full] and no keepId or
    /// this-device match, A is selected.
    /// </summary>
    private void Update(AccountSnapshot snapshot, string? keepId)
    {
        _links = snapshot.Links;
        // Пригодные подписки — выше остальных.
        var items = snapshot.Subscriptions
            .OrderByDescending(s => s.IsUsable)
            .Select(s => new SubscriptionItemViewModel(s))
            .ToList();

        // The flag brackets the Selected assignment so the setter leaves ErrorText alone, and
        // finally clears it even if building the selection throws.
        _updating = true;
        try
        {
            Items = items;
            Selected = items.FirstOrDefault(i => i.Id == keepId && !i.IsDead)
                       ?? items.FirstOrDefault(i => i.CanChoose && i.Model.Devices is { ThisDevice: true })
                       ?? items.FirstOrDefault(i => i.CanChoose)
                       ?? items.FirstOrDefault(i => i.IsFull);
        }
        finally { _updating = false; }

        // Raised unconditionally because the setter raises nothing when it sees no change, for
        // example null before and after, yet the list behind it changed.
        OnPropertiesChanged(nameof(PrimaryText), nameof(Hint), nameof(HasHint));
        CommandManager.InvalidateRequerySuggested();
        // Recomputed from each fresh snapshot, so the note follows the reason subscription's
        // current state; for example, FreedSlot switches to the all-slots-taken text once that
        // subscription can no longer be chosen.
        Note = NoteFor(_reason, snapshot.Find(_reasonId), items);
    }

    /// <summary>
    /// Почему сейчас открыли выбор — одной строкой.
    /// Без причины — только когда свободных мест нет ни на одной подписке.
    /// </summary>
    internal static string? NoteFor(ChoiceReason reason, AccountSubscription subscription,
        IReadOnlyList<SubscriptionItemViewModel> items)
    {
        // Empty when there is no subscription; otherwise a leading space and the quoted name, or a
        // generic word when the name is empty, so it can be spliced straight after a noun.
        var name = subscription is null ? "" : $" «{(subscription.Name.Length > 0 ? subscription.Name : "Подписка")}»";

        // Подписка жива, но все места на ней заняты.
        var full = subscription is { IsUsable: true, IsFull: true };
        // Arms are tried in order, so each guarded OutOfSlots or FreedSlot arm must stay above its
        // plain one. For any other reason, a note appears only when the list is non-empty, nothing
        // is choosable and at least one item is full: [full, neither] gives the no-free-slots
        // line, while [neither, neither] gives null.
        return reason switch
        {
            ChoiceReason.OutOfSlots when full =>
                $"Это устройство отключили от подписки{name}, и его место уже занято. Освободите место или выберите другую подписку.",
            ChoiceReason.OutOfSlots =>
                $"Это устройство отключили от подписки{name}. Чтобы продолжить, выберите подписку.",
            ChoiceReason.FreedSlot when subscription is { CanChoose: true } =>
                $"На подписке{name} освободилось место. Чтобы продолжить, выберите подписку.",
            ChoiceReason.FreedSlot =>
                $"На подписке{name} заняты все места. Освободите место или выберите другую подписку.",
            ChoiceReason.Expired =>
                $"Подписка{name} закончилась. Выберите другую или продлите её на сайте.",
            ChoiceReason.Inactive =>
                $"Подписка{name} отключена. Выберите другую.",
            ChoiceReason.Gone =>
                "Подписки, по которой работало это устройство, больше нет. Выберите другую.",
            _ => items.Count > 0 && items.All(i => !i.CanChoose) && items.Any(i => i.IsFull)
                ? "Свободных мест нет: все места на подписках заняли другие устройства."
                : null,
        };
    }

    // Образцы для превью XAML.
    internal static PickSubscriptionViewModel CreateSample(AccountSnapshot snapshot,
        string? chosenId = null, ChoiceReason reason = ChoiceReason.None)
        => new(snapshot, "ivan", chosenId, reason);
}
