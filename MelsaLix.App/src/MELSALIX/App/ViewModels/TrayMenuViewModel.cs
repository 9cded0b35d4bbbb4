/*
 * Drives the tray menu and tooltip by mirroring whichever page the shell shows. On each page
 * change it subscribes to the new main screen's PropertyChanged and drops the old one, and the
 * toggle command delegates to that screen. It raises Failed when a connection breaks and relays
 * the shell's Notice through the same event. Update items follow the UpdateService properties.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using MelsaLix.App.Services;
using MelsaLix.Core.Models;

namespace MelsaLix.App.ViewModels;

/// Меню значка в трее. Кроме открытия и выхода даёт включить или выключить туннель,
/// не открывая окно.
[System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
public sealed class TrayMenuViewModel : ObservableObject
{
    /// <summary>
    /// Longer tooltips are cut to 62 characters plus an ellipsis, 63 in all.
    /// </summary>
    private const int ToolTipLimit = 63;     // столько держит подсказка значка в трее

    private MainViewModel? _main;
    private bool _choosing;
    /// <summary>
    /// The last connection state seen, used to tell a broken connection from one that never
    /// started.
    /// </summary>
    private ConnectionState _lastState;

    public TrayMenuViewModel(
        ShellViewModel shell,
        Action open,
        Func<Task> exit,
        UpdateService? updates = null)
    {
        Updates = updates;
        if (updates is not null) updates.PropertyChanged += (_, e) =>
        {
            // Only these two update properties affect the menu.
            if (e.PropertyName is nameof(UpdateService.IsReady) or nameof(UpdateService.InstallText))
                OnPropertiesChanged(nameof(HasUpdate), nameof(UpdateText));
        };

        OpenCommand = new RelayCommand(open);
        ExitCommand = new AsyncRelayCommand(exit);
        UpdateCommand = new RelayCommand(() => updates?.InstallCommand.Execute(null), () => HasUpdate);
        // Disabled whenever no main screen is shown.
        ToggleCommand = new RelayCommand(
            () => _main?.ToggleConnectionCommand.Execute(null),
            () => _main?.ToggleConnectionCommand.CanExecute(null) ?? false);

        shell.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(ShellViewModel.Page)) Follow(shell.Page);
        };
        shell.Notice += (title, text) => Failed?.Invoke(title, text);
        // Picks up the page already shown when the tray is created.
        Follow(shell.Page);
    }

    public event Action<string, string>? Failed;

    public ICommand ToggleCommand { get; }
    public ICommand OpenCommand { get; }
    public ICommand ExitCommand { get; }

    public UpdateService? Updates { get; }
    public bool HasUpdate => Updates?.IsReady ?? false;
    public string UpdateText => Updates?.InstallText ?? "";
    public ICommand UpdateCommand { get; }

    public ConnectionState State => _main?.State ?? ConnectionState.Disconnected;
    public bool IsOn => State == ConnectionState.Connected;
    public bool IsSignedIn => _main is not null;
    /// <summary>
    /// The main screen's title wins; otherwise the text says whether the picker or sign-in is
    /// pending.
    /// </summary>
    public string Title => _main?.StatusTitle ?? (_choosing ? "Выберите подписку" : "Вход не выполнен");
    public string? Location => _main?.LocationName;
    public bool HasLocation => !string.IsNullOrEmpty(Location);
    public string ToggleText => _main?.ConnectHint ?? "Подключить";

    /// Подсказка значка: название и состояние, а ниже — место, если оно известно.
    public string ToolTip
    {
        get
        {
            var lines = "MELSALIX — " + Title;

            var location = Plain(Location);
            if (location?.Length > 0) lines += "\n" + location;

            // Example: a 70-character text becomes its first 62 characters plus "…".
            return lines.Length > ToolTipLimit ? lines[..(ToolTipLimit - 1)] + "…" : lines;
        }
    }

    /// Имя без эмодзи и лишних разделителей по краям.
    internal static string Plain(string? name)
    {
        if (string.IsNullOrEmpty(name)) return "";

        // Parts that Emoji.Split marks as emoji are dropped. Runs of spaces collapse to one, and
        // spaces and separator marks are trimmed from both ends: " Berlin  · " becomes "Berlin".
        var plain = string.Concat(Emoji.Split(name).Where(part => !part.Emoji).Select(part => part.Text));
        return string.Join(" ", plain.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            .Trim(' ', '|', '·', '-', '—');
    }

    private void Follow(object page)
    {
        // Unsubscribing stops a replaced main screen from still driving the tray.
        if (_main is not null) _main.PropertyChanged -= OnMainChanged;

        _main = page as MainViewModel;
        _choosing = page is PickSubscriptionViewModel;
        if (_main is not null) _main.PropertyChanged += OnMainChanged;

        // Reset on every page change, so a new screen's first failure is not judged against the
        // old screen's state.
        _lastState = State;
        RaiseAll();
    }

    private void OnMainChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            // Notifies only when Failed follows Connected ("VPN отключился") or Connecting ("Не
            // удалось подключиться"); Disconnected to Failed gives no popup.
            case nameof(MainViewModel.State):
                // Уведомляем, только если соединение было или налаживалось и сорвалось.
                if (State is ConnectionState.Failed
                        && _lastState is ConnectionState.Connected or ConnectionState.Connecting)
                    Failed?.Invoke(
                        _lastState == ConnectionState.Connected ? "VPN отключился" : "Не удалось подключиться",
                        string.IsNullOrEmpty(_main?.ErrorText) ? "Откройте MELSALIX, чтобы подключиться снова" : _main.ErrorText);
                // Updated after the check, so the next change compares with this state.
                _lastState = State;
                RaiseAll();
                break;
            case nameof(MainViewModel.StatusTitle):
            case nameof(MainViewModel.LocationName):
            case nameof(MainViewModel.ConnectHint):
                RaiseAll();
                break;
        }
    }

    /// <summary>
    /// Every listed property depends on _main, so all are raised together.
    /// </summary>
    private void RaiseAll() => OnPropertiesChanged(
        nameof(State), nameof(IsOn), nameof(IsSignedIn), nameof(Title),
        nameof(Location), nameof(HasLocation), nameof(ToggleText), nameof(ToolTip));
}
