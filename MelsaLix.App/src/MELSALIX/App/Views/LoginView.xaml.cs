/*
 * When the login view loads, focus goes to the password box if a login is already filled in,
 * otherwise to the login box. Enter in the login box moves focus to the password box.
 */
using System.Windows.Controls;
using System.Windows.Input;

namespace MelsaLix.App.Views;

public partial class LoginView : UserControl
{
	public LoginView()
	{
		InitializeComponent();
		// если логин уже запомнен, фокус сразу в поле пароля
		Loaded += (_, _) =>
		{
			if (LoginBox.Text.Length > 0) PasswordBox.Focus();
			else LoginBox.Focus();
		};
	}

	private void OnLoginKeyDown(object sender, KeyEventArgs e)
	{
		if (e.Key != Key.Return) return;
		PasswordBox.Focus();
		e.Handled = true;
	}
}
