/*
 * A borderless, always-on-top tray menu window whose DataContext is a TrayMenuModel. It hides when
 * it loses activation or when a mouse press inside it is not handled by a child control, and it
 * resets its open flag each time it hides.
 */
using TelteVan.App.ViewModels;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TelteVan.App.Services;
using TelteVan.App.Services.Interface;
using TelteVan;
using TelteVan.App.Views;

namespace TelteVan.App.Views
{
    public partial class TrayMenu : Window
    {
        private readonly TrayMenuModel _mv;
        public bool _isTrayMenuOpen;
        public TrayMenu()
        {
            InitializeComponent();
            _mv = new TrayMenuModel();
            DataContext = _mv;

            // 트레이 메뉴의 동작을 정의합니다.
            WindowStartupLocation = WindowStartupLocation.Manual;
            WindowStyle = WindowStyle.None;
            ShowInTaskbar = false;
            Topmost = true;

            // 포커스를 잃으면 닫히도록
            Deactivated += TrayMenu_Deactivated;

            // 바깥 클릭 시 닫히도록
            MouseDown += TrayMenu_MouseDown;
        }

        /// <summary>
        /// Activating any other window hides the menu.
        /// </summary>
        private void TrayMenu_Deactivated(object sender, EventArgs e)
        {
            Hide();
            _isTrayMenuOpen = false;
        }

        private void TrayMenu_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Only presses that no child control marked as handled hide the menu, so handled
            // clicks on controls leave it open.
            if (!e.Handled)
            {
                Hide();
                _isTrayMenuOpen = false;
            }
        }
    }
}
