/*
 * Runs the login form: the constructor wires input, button and Enter-key handlers and the unload
 * handler removes them again, while loading is deferred until the dispatcher is idle, when saved
 * settings fill the form and may trigger auto-login. Login attempts go to LoginViewModel, whose Ui
 * signals are marshalled onto the UI thread and turned into error highlights, messages, focus
 * changes or creation of the main window. A PasswordBox and a plain TextBox are kept holding the
 * same password text, with a reentrancy flag stopping their change events from copying back and
 * forth.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Telsavex.Core.Configurations;
using Telsavex.Core.Configurations.Data;
using Telsavex.Core.Constants;
using Telsavex.Core.Security;
using Telsavex.Core.Services;
using Telsavex.Core.UiActions;

using Telsavex.Core.Utils;
using MELSALIX.App.ViewModels;
using MELSALIX.App.Navigation;

namespace MELSALIX.App.Views
{
	/// <summary>
	/// LoginWindow.xaml에 대한 상호 작용 논리
	/// </summary>
	public partial class LoginWindow : Window
	{
		/// <summary>
		/// Created in the constructor and owned by this window; it is disposed on unload if it
		/// implements IDisposable.
		/// </summary>
		private readonly LoginViewModel _loginViewModel;
		/// <summary>
		/// Set while one password control is being copied into the other, so the change event that
		/// copy raises returns early instead of copying back.
		/// </summary>
		private bool _isUpdating;
		/// <summary>
		/// Number of ShowDim(true) calls not yet matched by ShowDim(false); the dim layer is
		/// visible while it is above zero.
		/// </summary>
		private int _dimCount = 0;
		public LoginWindow()
		{
			InitializeComponent();

			_loginViewModel = new LoginViewModel();
			this.DataContext = _loginViewModel;
			_loginViewModel.Ui += UiHandler;

			// All three inputs share one handler, so typing in any of them clears the current
			// error state.
			UserIdBox.TextChanged += Input_TextChanged;
			PasswordBox.PasswordChanged += Input_TextChanged;
			PasswordTextBox.TextChanged += Input_TextChanged;
			LoginButton.Click += LoginButton_Click;
			SignupLink.Click += SignupLink_Click;
			FindAccountLink.Click += FindAccountLink_Click;

			UserIdBox.KeyDown += LoginView_KeyDown;
			PasswordBox.KeyDown += LoginView_KeyDown;
			PasswordTextBox.KeyDown += LoginView_KeyDown;

			this.Loaded += LoginWindow_Loaded;
			this.Unloaded += LoginWindow_Unloaded;
		}

		private void LoginWindow_Loaded(object sender, RoutedEventArgs e)
		{
			// ApplicationIdle priority runs LoadSettings only after the window has finished
			// loading and pending higher-priority work, not inside the Loaded handler.
			this.Dispatcher.BeginInvoke(new Action(LoadSettings), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
		}

		private void LoginWindow_Unloaded(object sender, RoutedEventArgs e)
		{
			// Detaches every handler the constructor attached, including Loaded and Unloaded
			// themselves.
			_loginViewModel.Ui -= UiHandler;
			UserIdBox.TextChanged -= Input_TextChanged;
			PasswordBox.PasswordChanged -= Input_TextChanged;
			PasswordTextBox.TextChanged -= Input_TextChanged;
			LoginButton.Click -= LoginButton_Click;
			SignupLink.Click -= SignupLink_Click;
			FindAccountLink.Click -= FindAccountLink_Click;

			UserIdBox.KeyDown -= LoginView_KeyDown;
			PasswordBox.KeyDown -= LoginView_KeyDown;
			PasswordTextBox.KeyDown -= LoginView_KeyDown;
			this.Loaded -= LoginWindow_Loaded;
			this.Unloaded -= LoginWindow_Unloaded;

			(_loginViewModel as IDisposable)?.Dispose();
			this.DataContext = null;
		}

		private void LoadSettings()
		{
			var settings = SecureSettings.Load();
			// The saved ID and flag fill the form before the auto-login check, so they show even
			// when auto-login is not attempted.
			UserIdBox.Text = settings.UserId;
			AutoLoginCheck.IsChecked = settings.IsAutoLogin;
			ApplicationVersion.Content = $"ver. {System.Reflection.Assembly.GetExecutingAssembly().GetName().Version}";
			try
			{
				// Auto-login needs both the flag and a non-blank saved ID; it marks the session
				// logged in from that ID and opens the main window, and any exception is only
				// logged, leaving the login form in place.
				if (settings.IsAutoLogin && !string.IsNullOrWhiteSpace(settings.AutoLoginId))
				{
					AutoLoginCheck.IsChecked = settings.IsAutoLogin;
					App.State.IsLogin = true;
					App.State.CurrentUserId = settings.AutoLoginId;
					PageFactory.CreateMainWindow();
				}

				this.Focus();

			}
			catch (Exception ex)
			{
				LogManager.Instance.Log($"AutoLogin Failed {ex.Message}");
			}
		}

		private void UiHandler(object sender, UiSignal<LoginEvents, object> s)
		{
			// Invoke runs the switch synchronously on the UI thread, so the controls are only
			// touched there whichever thread raised the signal.
			this.Dispatcher.Invoke(() =>
			{
				switch (s.Event)
				{
					case LoginEvents.LoginSucced:
						// 로그인 성공
						if (Application.Current.MainWindow is LoginWindow)
						{
							// Runs only while this login window is still the application's main
							// window; a success signal arriving otherwise does nothing.
							PageFactory.CreateMainWindow();
						}
						break;
					case LoginEvents.IdEmpty:
					case LoginEvents.PasswordEmpty:
						// The password border is marked when either password copy is empty, and
						// focus goes to whichever password control has nonzero opacity. The user
						// ID check comes afterwards, so when both fields are empty focus ends on
						// the ID box.
						if (PasswordBox.Password.Length == 0 || PasswordTextBox.Text.Length == 0)
						{
							PasswordBorder.Tag = "Error";
							if (PasswordBox.Opacity > 0)
							{
								PasswordBox.Focus();
							}
							else if (PasswordTextBox.Opacity > 0)
							{
								PasswordTextBox.Focus();
							}
						}
						if (UserIdBox.Text.Length == 0)
						{
							UserIdBorder.Tag = "Error";
							UserIdBox.Focus();
						}

						ErrorMessageBlock.Text = "아이디/비밀번호가 일치하지 않습니다.";
						ErrorMessageBlock.Visibility = Visibility.Visible;
						break;
					case LoginEvents.Unauthorized:
						// Clearing the passwords raises their change events, whose handler hides
						// the error message, so the message is set only after this.
						PasswordBox.Password = string.Empty;
						PasswordTextBox.Text = string.Empty;
						if (PasswordBox.Opacity > 0)
						{
							PasswordBox.Focus();
						}
						else if (PasswordTextBox.Opacity > 0)
						{
							PasswordTextBox.Focus();
						}

						ErrorMessageBlock.Text = "아이디/비밀번호가 일치하지 않습니다.";
						ErrorMessageBlock.Visibility = Visibility.Visible;
						break;
					case LoginEvents.Exception:
						// 서버 통신 불안정 안내.
						ErrorMessageBlock.Text = "네트워크 통신이 원활하지 않습니다.";
						ErrorMessageBlock.Visibility = Visibility.Visible;
						break;
				}
			});
		}

		/// <summary>
		/// Clears error tags with ClearValue, which returns the borders to their style values
		/// instead of setting a new one, then syncs the password pair.
		/// </summary>
		private void Input_TextChanged(object sender, RoutedEventArgs e)
		{
			if (Equals(UserIdBorder.Tag, "Error"))
			{
				UserIdBorder.ClearValue(TagProperty);
			}

			if (Equals(PasswordBorder.Tag, "Error"))
			{
				PasswordBorder.ClearValue(TagProperty);
			}

			if (!string.IsNullOrWhiteSpace(ErrorMessageBlock.Text))
			{
				ErrorMessageBlock.Text = string.Empty;
				ErrorMessageBlock.Visibility = Visibility.Collapsed;
			}

			if (_isUpdating)
			{
				return;
			}

			_isUpdating = true;
			// UserIdBox is also a TextBox, so typing there copies PasswordTextBox into
			// PasswordBox, which changes nothing while the pair is already in sync.
			if (sender is TextBox)
			{
				PasswordBox.Password = PasswordTextBox.Text;
			}
			else if (sender is PasswordBox)
			{
				PasswordTextBox.Text = PasswordBox.Password;
			}

			_isUpdating = false;
		}

		private async void LoginButton_Click(object sender, RoutedEventArgs e)
		{
			// Only the ID is trimmed; the password is sent exactly as typed, and an unset check
			// box counts as false.
			var id = UserIdBox.Text.Trim() ?? string.Empty;
			var password = PasswordBox.Password ?? string.Empty;
			var autoLogin = AutoLoginCheck.IsChecked.GetValueOrDefault();
			await _loginViewModel?.Login(id, password, false, autoLogin);
		}

		private void LoginView_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Return)
			{
				// Raising Click routes Enter through LoginButton_Click, the same path as a mouse
				// click; Handled stops further processing of the key.
				LoginButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
				e.Handled = true;
			}
		}

		private void SignupLink_Click(object sender, RoutedEventArgs e)
		{
			// UseShellExecute opens the address in the system's default browser.
			Process.Start(new ProcessStartInfo("https://portal.example/signup") { UseShellExecute = true });
		}

		private void FindAccountLink_Click(object sender, RoutedEventArgs e)
		{
			Process.Start(new ProcessStartInfo("https://portal.example/find-user/id") { UseShellExecute = true });
		}

		private void MiniMizeButton_Click(object sender, RoutedEventArgs e)
		{
			// Acts on the application's main window, which need not be this window.
			Application.Current.MainWindow.WindowState = WindowState.Minimized;
		}

		private void CloseButton_Click(object sender, RoutedEventArgs e)
		{
			Application.Current.MainWindow?.Hide();
		}

		public void ShowDim(bool show)
		{
			if(show)
			{
				// For example, two show calls and one hide leave the count at 1 and the layer
				// visible; extra hides stay clamped at 0.
				_dimCount++;
			}
			else
			{
				_dimCount = Math.Max(0, _dimCount - 1);
			}

			DimLayer.Visibility = _dimCount > 0
			? Visibility.Visible
			: Visibility.Collapsed;
		}


		private void DragPoint(object sender, MouseButtonEventArgs e)
		{
			if (e.LeftButton == MouseButtonState.Pressed)
				Window.GetWindow(this)?.DragMove();
		}

		private void FocusOut(object sender, MouseButtonEventArgs e)
		{
			// Clears logical focus in this window's focus scope as well as keyboard focus.
			FocusManager.SetFocusedElement(FocusManager.GetFocusScope(this), null);
			Keyboard.ClearFocus();
		}

		private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			// Unless the App has set _isExit, closing is cancelled and the window only hidden.
			if (!((App)Application.Current)._isExit)
			{
				e.Cancel = true;
				this.Hide();
			}
		}

	}
}
