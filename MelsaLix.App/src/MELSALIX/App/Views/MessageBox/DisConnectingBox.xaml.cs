/*
 * Progress window for a disconnect, centred over its owner once loaded. Callers close it through
 * Close_Box.
 */
using System.Windows;

namespace MELSALIX.App.Views.MessageBox
{
    public partial class DisConnectingBox : Window
    {
        public DisConnectingBox(Window owner = null!)
        {
            InitializeComponent();
            ShowInTaskbar = false;
            // A null owner is allowed; UpdatePosition then leaves the window where WPF placed it.
            Owner = owner;

            Loaded += (_, __) => UpdatePosition();
        }

        private void UpdatePosition()
        {
            if (Owner == null) return;
            UpdateLayout();  // 크기 계산 보장
            Left = Owner.Left + (Owner.ActualWidth - this.ActualWidth) / 2;
            Top = Owner.Top + (Owner.ActualHeight - this.ActualHeight) / 2;
        }

        public void Close_Box()
        {
            Close();
        }
    }
}
