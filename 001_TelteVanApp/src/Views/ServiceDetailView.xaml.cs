using TelteVan.App.Services;
using TelteVan.App.ViewModels;
using TelteVan.App.Views.MessageBox;
using Telsavex.Core;
using Telsavex.Core.Utils;
using System;
using System.Windows;
using System.Windows.Controls;

namespace TelteVan.App.Views
{
    public partial class ServiceDetailView : UserControl
    {
        private ServiceDetailViewModel _vm;

        public ServiceDetailView(string subId)
        {
            // If anything here throws, Loaded and Unloaded are never attached, so LoadService
            // never runs for this view.
            try
            {
                InitializeComponent();
                _vm = new ServiceDetailViewModel(subId, new DialogService());
                DataContext = _vm;
                Loaded += ServiceDetailView_Loaded;
                Unloaded += ServiceDetailView_Unloaded;
            }
            catch (Exception ex)
            {
                LogManager.Instance.Log($"Exception:::: {ex.Message}");
            }
        }

        private async void ServiceDetailView_Loaded(object sender, RoutedEventArgs e)
        {
            // Events are subscribed on load and removed in ServiceDetailView_Unloaded, and the two
            // must stay paired.
            _vm.SubscribeEvents();
            await _vm.LoadService();
        }

        private void ServiceDetailView_Unloaded(object sender, RoutedEventArgs e)
        {
            Unloaded -= ServiceDetailView_Unloaded;

            // _vm is null if construction failed.
            _vm?.UnSubscribeEvents();

            ((IDisposable)_vm)?.Dispose();

            DataContext = null;
            _vm = null;
        }
    }
}
