/*
 * Code-behind for the subscription picker view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace MelsaLix.App.Views;

public partial class PickSubscriptionView : UserControl
{
	public PickSubscriptionView() => InitializeComponent();
}
