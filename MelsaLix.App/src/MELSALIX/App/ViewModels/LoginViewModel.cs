using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Input;
using MelsaLix.App.Services;
using MelsaLix.Core;

namespace MelsaLix.App.ViewModels;

/// <summary>
/// Страница входа: логин, пароль и кнопка. Пароль приходит параметром команды — из PasswordBox,
/// к которому нельзя привязаться. Поля проверяются до запроса, ошибка входа показывается здесь же.
/// </summary>
[System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
public sealed class LoginViewModel : ObservableObject
{
    private readonly Func<string, string, Task>? _signIn;
    private readonly Action<string>? _openOutside;
    private readonly SiteClient? _site;
    private string _login;
    private string? _errorText;
    private bool _isBusy;

    public LoginViewModel(Func<string, string, Task> signIn, Action<string> openOutside,
        SiteClient? site, string? lastLogin, string? message) : this(lastLogin, message)
    {
        _signIn = signIn;
        _openOutside = openOutside;
        _site = site;
    }

    /// <summary>
    /// Without the callbacks (samples) the commands do nothing; they read the fields lazily.
    /// </summary>
    private LoginViewModel(string? lastLogin, string? message)
    {
        _login = lastLogin ?? "";
        // Сообщение от сайта (например, сессию закрыли) встречает пользователя на месте ошибки.
        _errorText = message;
        SignInCommand = new AsyncRelayCommand<object>(SignInAsync, _ => !IsBusy);
        RegisterCommand = new RelayCommand(() => Open("register"), () => _site is not null);
        ForgotPasswordCommand = new RelayCommand(() => Open("password/reset"), () => _site is not null);
    }

    public string Login
    {
        get => _login;
        set { if (SetProperty(ref _login, value)) ErrorText = null; }
    }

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
            if (!SetProperty(ref _isBusy, value)) return;
            OnPropertyChanged(nameof(SignInText));
            CommandManager.InvalidateRequerySuggested();
        }
    }

    public string SignInText => IsBusy ? "Входим…" : "Войти";

    /// <summary>The parameter is the PasswordBox (or the password itself).</summary>
    public ICommand SignInCommand { get; }
    public ICommand RegisterCommand { get; }
    public ICommand ForgotPasswordCommand { get; }

    private async Task SignInAsync(object? parameter)
    {
        var password = parameter switch { PasswordBox box => box.Password, string text => text, _ => "" };
        var login = Login.Trim();
        if (login.Length == 0) { ErrorText = "Введите логин"; return; }
        if (password.Length == 0) { ErrorText = "Введите пароль"; return; }
        if (_signIn is null) return;

        IsBusy = true;
        ErrorText = null;
        try
        {
            await _signIn(login, password);
        }
        catch (CoreException ex)
        {
            ErrorText = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Pages of the site open in the browser; the path is resolved against the site that answered last.</summary>
    private void Open(string path)
    {
        if (_site is not null) _openOutside?.Invoke(_site.Page(path));
    }

    /// <summary>Samples for screenshots: "login", "login-error", "login-busy", "login-ended".</summary>
    internal static LoginViewModel CreateSample(string scenario) => scenario switch
    {
        "login-error" => new("ivan", "Неверный логин или пароль"),
        "login-busy" => new("ivan", null) { _isBusy = true },
        "login-ended" => new("ivan", "Сайт закрыл сессию. Войдите снова."),
        _ => new(null, null),
    };
}
