/*
 * Code-behind for the login screen. When the view loads, it fills the form from secure settings
 * and may log in automatically by setting app state and going to the service page. Clicking the
 * button or pressing Enter dims the main window and passes the credentials to the view model. The
 * view model answers through Ui signals, and this view either navigates or marks fields and shows
 * an error. Any edit clears those error marks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TelteVan.App.Navigation;
using TelteVan.App.ViewModels;
using Telsavex.Core.UiActions;
using Telsavex.Core.Services;
using TelteVan.App.Routing;
using TelteVan.App.Models.Network;
using Telsavex.Core.Models.Network;
using Telsavex.Core.Utils;
using System.Windows.Media.Animation;
using Telsavex.Core.Encode;
using TelteVan.App.Services;
using TelteVan.App.Services.Interface;
using Telsavex.Core.Security;
using TelteVan.App.Components.Loading;
using TelteVan.App.Components.Login;
using System.Security;
using System.Security.Cryptography;

namespace TelteVan.App.Views
{
    /// <summary>
    /// Login.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class LoginView : UserControl
    {
        /// <summary>
        /// The same instance serves as DataContext and as the source of Ui signals, so bindings and
        /// event handling share one state.
        /// </summary>
        private readonly LoginViewModel _loginViewModel;
        private int _dimCount = 0;
        public LoginView()
        {
            InitializeComponent();

            // 로그인 화면에 사용할 ViewModel 설정합니다.
            _loginViewModel = new LoginViewModel();
            this.DataContext = _loginViewModel;

            // ViewModel의 UI 이벤트를 처리합니다.
            _loginViewModel.Ui += UiHandler;
            
            // 로그인 컨트롤의 이벤트를 처리합니다.
            UserIdBox.TextChanged += Input_TextChanged;
            // Password changes share the text handler, so editing either field clears the error
            // state.
            PasswordBox.PasswordChanged += Input_TextChanged;
            LoginButton.Click += LoginButton_Click;
            SignupLink.Click += SignupLink_Click;
            FindAccountLink.Click += FindAccountLink_Click;
            // Enter in either box goes through the same path as clicking the button.
            UserIdBox.KeyDown += LoginView_KeyDown;
            PasswordBox.KeyDown += LoginView_KeyDown;
            
            // 화면 로드 시 세팅을 불러옵니다.
            this.Loaded += async (s, e) => await LoadSettings();
        }

        /// <summary>
        /// Fills the form from stored settings and shows the assembly version. If auto-login is on
        /// and a saved id exists, it skips the form and goes to the service page.
        /// </summary>
        private async Task LoadSettings()
        {
            // 보안 저장소의 세팅 정보를 로드합니다.
            var settings = SecureSettings.Load();

            // 로그인 화면 컨트롤에 출력하서 표시합니다.
            UserIdBox.Text = settings.UserId;
            RememberIdCheck.IsChecked = settings.IsRememberId;
            AutoLoginCheck.IsChecked = settings.IsAutoLogin;

            // 앱버전을 표시합니다.
            ApplicationVersion.Content = "ver. " + Assembly.GetExecutingAssembly().GetName().Version.ToString();

            try
            {
                // Both the flag and a non-blank saved id are needed. A checked box with no saved
                // id only pre-fills the form.
                if (settings.IsAutoLogin &&
                    !string.IsNullOrWhiteSpace(settings.AutoLoginId))
                {
                    var main = Application.Current.MainWindow as MainWindow;
                    if (main is not null)
                    {
                        AutoLoginCheck.IsChecked = settings.IsAutoLogin;
                        // Marks the user as logged in under the saved id and navigates. No
                        // password is checked on this path.
                        App.State.IsLogin = true;
                        App.State.CurrentUserId = settings.AutoLoginId;
                        await main.NavigateToPage(PageFactory.CreateServiceEntry(), false);
                    }
                }
                // Focus is set whether or not auto-login ran.
                this.Focus();
            }
            catch (Exception ex)
            {
                // On failure, the error is logged and the pre-filled login form stays in place.
                LogManager.Instance.Log("AutoLogin Failed " + ex.Message);
            }
            
        }

        /// <summary>
        /// Dispatcher.Invoke moves the work onto the UI thread. Because the lambda is async, Invoke
        /// returns once the lambda reaches its first await, so navigation may still be running
        /// afterwards.
        /// </summary>
        private void UiHandler(object sender, UiSignal<LoginEvents, object> s)
        {
            this.Dispatcher.Invoke(async () =>
            {
                switch (s.Event)
                {
                    // 로그인 성공
                    case LoginEvents.LoginSucced:
                        {
                            var main = Application.Current.MainWindow as MainWindow;

                            if (main is not null)
                            {
                                await main.NavigateToPage(PageFactory.CreateServiceEntry(), false);
                            }

                            break;
                        }
                    case LoginEvents.IdEmpty:
                    case LoginEvents.PasswordEmpty:
                    {
                        // The password is checked before the id, so when both are empty the id box
                        // takes focus last and keeps it. Both borders still get the error tag.
                        if (PasswordBox.Password.Length == 0)
                        {
                            PasswordBorder.Tag = "Error";
                            PasswordBox.Focus();
                        }

                        if (UserIdBox.Text.Length == 0)
                        {
                            UserIdBorder.Tag = "Error";
                            UserIdBox.Focus();
                        }
                        // Empty fields show the same mismatch message as wrong credentials.
                        ErrorMessageBlock.Text = "아이디/비밀번호가 일치하지 않습니다.";
                        ErrorPanel.Visibility = Visibility.Visible;
                        break;
                    }
                    case LoginEvents.Unauthorized:
                    {
                        // Only the password is cleared; the id stays for a retry.
                        PasswordBox.Password = string.Empty;
                        PasswordBox.Focus();
                        PasswordBorder.Tag = "Error";
                        ErrorMessageBlock.Text = "아이디/비밀번호가 일치하지 않습니다.";
                        ErrorPanel.Visibility = Visibility.Visible;
                        break;
                    }
                    case LoginEvents.Exception:
                        {
                            ErrorMessageBlock.Text = "네트워크 통신이 원활하지 않습니다. ";
                            ErrorPanel.Visibility = Visibility.Visible;
                            break;
                        }
                        
                }
            });
        }

        /// <summary>
        /// Clears only the "Error" tag, so other tag values are left alone. ClearValue returns the
        /// tag to its style or default value.
        /// </summary>
        private void Input_TextChanged(object sender, RoutedEventArgs e)
        {
            if (Equals(UserIdBorder.Tag, "Error"))
                UserIdBorder.ClearValue(FrameworkElement.TagProperty);
            if (Equals(PasswordBorder.Tag, "Error"))
                PasswordBorder.ClearValue(FrameworkElement.TagProperty);

            if (!string.IsNullOrWhiteSpace(ErrorMessageBlock.Text))
            {
                ErrorMessageBlock.Text = string.Empty;
                // Hidden keeps the panel's layout space, so the form does not shift when errors
                // appear and go.
                ErrorPanel.Visibility = Visibility.Hidden;
            }
        }

        private async void LoginButton_Click(Object sender, RoutedEventArgs e)
        {
            // 컨트롤에 입력된 로그인 정보를 가져옵니다. 
            string id = UserIdBox.Text.Trim() ?? string.Empty;
            string pw = PasswordBox.Password ?? string.Empty;
            bool isAutoLogin = AutoLoginCheck.IsChecked.GetValueOrDefault();
            bool isRememberId = RememberIdCheck.IsChecked.GetValueOrDefault();
            var main = Application.Current.MainWindow as MainWindow;
            // The dim stays up for the whole login call and is removed after Login completes.
            main?.ShowDim(true, true);
            await _loginViewModel?.Login(id, pw, isRememberId, isAutoLogin);
            main?.ShowDim(false, true);
        }
        private void LoginView_KeyDown(Object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                // Raising Click on the button reuses LoginButton_Click, so both ways of logging in
                // behave the same.
                LoginButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                // Marking the key handled stops Enter from going on to other handlers.
                e.Handled = true;
            }
        }

        private void SignupLink_Click(object sender, RoutedEventArgs e)
        {
            // Opens the sign-up page in the system's default handler; the next handler does the
            // same for the account-finding page.
            Process.Start("https://vpn-service.example/signup");
        }

        private void FindAccountLink_Click(object sender, RoutedEventArgs e)
        {
            Process.Start("https://vpn-service.example/user/find-id");
        }

        private void MiniMizeButton_Click(object sender, RoutedEventArgs e)
        {
            Application.Current.MainWindow.WindowState = WindowState.Minimized;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // The main window is hidden, not closed, so the application keeps running.
            Application.Current.MainWindow?.Hide();
        }

        private void FocusOut(object sender, MouseButtonEventArgs e)
        {
            // Clears both the logical focus in this view's focus scope and keyboard focus, so no
            // input box stays focused.
            FocusManager.SetFocusedElement(FocusManager.GetFocusScope(this), null);
            Keyboard.ClearFocus();
        }
    }
}
