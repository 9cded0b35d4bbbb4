/*
 * Shows the app's message boxes over the main window and dims the window while each box is open.
 * Alert and confirm boxes are modal: ShowDialog blocks until the box closes, its Closed handler
 * removes the dim, and the confirm result is read afterwards. The connecting and disconnecting
 * boxes are modeless and kept in fields, so at most one of each exists. Closing one removes the
 * dim and clears its field.
 */
using TelteVan.App.Services;
using TelteVan.App.Services.Interface;
using TelteVan.App.Views.MessageBox;
using System.Windows;
using TelteVan.App.Properties;
using System.Media;
using TelteVan.App.Views;

namespace TelteVan.App.Services
{
    public class DialogService : IDialogService
    {
        private ConnectingBox _connectingBox;
        private DisConnectingBox _disconnectingBox;

        public void ShowAlert(string[] contents)
        {
            ShowDim();
            var alert = new AlertBox(contents, Application.Current.MainWindow);
            alert.Closed += (_, __) => { HideDim(); };
            alert.ShowDialog();
        }

        public bool ShowConfirm(string[] contents)
        {
            ShowDim();
            var confirm = new ConfirmBoxType2(contents, Application.Current.MainWindow);
            confirm.Closed += (_, __) => { HideDim(); };
            confirm.ShowDialog();
            return confirm.Result;
        }

        /// <summary>
        /// This overload passes the id to a different confirm box type but returns its Result the
        /// same way.
        /// </summary>
        public bool ShowConfirm(string id, string[] contents)
        {
            ShowDim();

            var confirm = new ConfirmBoxType1(id, contents, Application.Current.MainWindow);

            confirm.Closed += (_, __) =>
            {
                HideDim();
            };
            confirm.ShowDialog();
            return confirm.Result;
        }

        // 싱글턴 객체
        public ConnectingBox ConnectingBox()
        {
            // A repeat call while the box is open returns the same instance without dimming again,
            // so there is only one dim to undo when the box closes.
            if (_connectingBox != null)
                return _connectingBox;

            ShowDim();
            _connectingBox = new ConnectingBox(Application.Current.MainWindow);
            _connectingBox.Closed += (_, __) =>
            {
                HideDim();
                // Clearing the field lets the next call build a fresh box, because a closed WPF
                // window cannot be shown again.
                _connectingBox = null;
            };
            _connectingBox.Show();
            return _connectingBox;
        }

        public DisConnectingBox DisConnectingBox()
        {
            if (_disconnectingBox != null)
                return _disconnectingBox;

            ShowDim();
            _disconnectingBox = new DisConnectingBox(Application.Current.MainWindow);
            _disconnectingBox.Closed += (_, __) =>
            {
                HideDim();
                _disconnectingBox = null;
            };
            _disconnectingBox.Show();
            return _disconnectingBox;
        }

        /// <summary>
        /// Does nothing when the main window is not a MainWindow; the same holds for HideDim.
        /// </summary>
        private void ShowDim()
        {
            (Application.Current.MainWindow as MainWindow)?.ShowDim(true, false);
        }

        private void HideDim()
        {
            (Application.Current.MainWindow as MainWindow)?.ShowDim(false, false);
        }
    }
}
