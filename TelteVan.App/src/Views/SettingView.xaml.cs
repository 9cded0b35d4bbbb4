/*
 * Settings page: creates its view model with a dialog service, shows the executing assembly's
 * version in a label, and on Unloaded disposes the view model and clears the data context.
 */
using TelteVan.App.Services;
using TelteVan.App.ViewModels;
using System;
using System.Windows;
using System.Windows.Controls;

namespace TelteVan.App.Views
{
    public partial class SettingView : UserControl
    {
        private readonly SettingViewModel _vm;

        public SettingView()
        {
            InitializeComponent();
            _vm = new SettingViewModel(new DialogService());
            DataContext = _vm;

            // Takes the version of the assembly this code runs from; ToString joins its parts with
            // dots.
            string ver = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
            ApplicationVersion.Content = $"ver. {ver}";

            Unloaded += SettingView_Unloaded;
        }

        private void SettingView_Unloaded(object sender, RoutedEventArgs e)
        {
            // Unloaded is the only handler attached, so removing it leaves none on the control.
            Unloaded -= SettingView_Unloaded;
            ((IDisposable)_vm)?.Dispose();

            DataContext = null;
        }
    }
}
