/*
 * Confirmation window that shows a title and a message, taken from the first two elements of the
 * array, and centres itself over an optional owner once loaded. Result stays false unless Confirm
 * is clicked.
 */
using System.Windows;

namespace MELSALIX.App.Views.MessageBox
{
    public partial class ConfirmBoxType2 : Window
    {
        public bool Result { get; private set; }

        public ConfirmBoxType2(string[] contents, Window owner = null!)
        {
            InitializeComponent();
            ShowInTaskbar = false;
            if (owner != null)
            {
                this.Owner = owner;
            }

            Loaded += (_, __) => UpdatePosition();

            // The array must hold at least two elements, or indexing throws here.
            titleBlock.Text = contents[0];
            messageBlock.Text = contents[1];
        }
        private void UpdatePosition()
        {
            if (Owner == null) return;
            UpdateLayout();  // 크기 계산 보장
            // Sizes are only known after layout. For example, an owner at Left 100 with width 800
            // and a box width of 300 gives Left 350.
            Left = Owner.Left + (Owner.ActualWidth - this.ActualWidth) / 2;
            Top = Owner.Top + (Owner.ActualHeight - this.ActualHeight) / 2;
        }
        private void Confirm_Click(object sender, RoutedEventArgs e)
        {
            Result = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Result = false;
            Close();
        }
    }
}
