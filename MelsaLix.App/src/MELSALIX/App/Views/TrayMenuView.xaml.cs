using System.Windows.Controls;

namespace MelsaLix.App.Views;

public partial class TrayMenuView : UserControl
{
	/// <summary>
	/// Only loads the XAML layout; the DataContext is a TrayMenuViewModel.
	/// </summary>
	public TrayMenuView() => InitializeComponent();
}
