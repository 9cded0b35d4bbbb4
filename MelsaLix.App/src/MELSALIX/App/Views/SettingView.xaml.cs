/*
 * Code-behind for the settings page. It binds a SettingViewModel built with a DialogService, shows
 * the executing assembly's version, and disposes the view model when unloaded.
 */
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using MELSALIX.App.Services;
using MELSALIX.App.ViewModels;
using Eonevpn.Core.Security;
using Eonevpn.Core.Services.Interface;
using Eonevpn.Core.Utils;
using Eonevpn.Core.ViewModels.Interface;

namespace MELSALIX.App.Views
{
    public partial class SettingView : UserControl
    {
        private readonly SettingViewModel _vm;

        public SettingView()
        {
            InitializeComponent();
            _vm = new SettingViewModel(new DialogService());
            DataContext = _vm;

            // 버전 표시
            var version = Assembly.GetExecutingAssembly().GetName().Version;
            // If the version is null, the interpolation yields just "ver. ".
            ApplicationVersion.Text = $"ver. {version}";

            Unloaded += SettingView_Unloaded;
        }

        private void SettingView_Unloaded(object sender, RoutedEventArgs e)
        {
            Unloaded -= SettingView_Unloaded;
            // The handler removes itself and the DataContext is cleared, so the disposed view
            // model is no longer bound.
            _vm?.Dispose();
            DataContext = null;
        }
    }
}
