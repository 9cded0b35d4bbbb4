/*
 * Code-behind for a panel that binds to a ControlPanelModel built with its own DialogService, and
 * lets the user move the hosting window by pressing on a drag area.
 */
using MELSALIX.App.Messages;
using MELSALIX.App.ViewModels;
using MELSALIX.App.Services;
using Eonevpn.Core.Messages;
using Eonevpn.Core.Messages.Base;
using Eonevpn.Core.Security;
using Eonevpn.Core.Services.Interface;
using Eonevpn.Core.Utils;
using Eonevpn.Core.ViewModels.Interface;
using CommunityToolkit.Mvvm.Messaging;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;

namespace MELSALIX.App.Views.Fragments
{
    public partial class ControlPanel : UserControl
    {
        private ControlPanelModel _mv;

        public ControlPanel()
        {
            InitializeComponent();
            _mv = new ControlPanelModel(new DialogService());
            DataContext = _mv;
        }

        private void DragPoint(object sender, MouseButtonEventArgs e)
        {
            // DragMove only works while the left button is held, so other buttons are ignored;
            // GetWindow returns null outside a window, and the call is then skipped.
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                Window window = Window.GetWindow(this);
                window?.DragMove();
            }
        }
    }
}
