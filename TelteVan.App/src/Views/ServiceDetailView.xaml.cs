/*
 * Shows one service by its id. The view model is created in the constructor; every Loaded
 * subscribes its events and loads the service, and Unloaded unsubscribes, disposes it and clears
 * it. Because the same instance can be loaded again, Loaded rebuilds the view model whenever a
 * previous Unloaded has released it.
 */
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
        /// <summary>
        /// Kept so the view model can be rebuilt for the same id after an unload.
        /// </summary>
        private readonly string _subId;

        public ServiceDetailView(string subId)
        {
            _subId = subId;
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
                // A constructor failure is only logged, and the view is still returned without
                // whatever steps came after the failing one.
                LogManager.Instance.Log($"Exception:::: {ex.Message}");
            }
        }

        private async void ServiceDetailView_Loaded(object sender, RoutedEventArgs e)
        {
            // Events are subscribed on load and removed in ServiceDetailView_Unloaded, and the two
            // must stay paired. A view loaded again after Unloaded let its view model go gets a new one.
            if (_vm == null)
            {
                _vm = new ServiceDetailViewModel(_subId, new DialogService());
                DataContext = _vm;
                // Unloaded removes itself, so it is attached again here; Loaded is never removed
                // and needs no re-adding.
                Unloaded += ServiceDetailView_Unloaded;
            }
            _vm.SubscribeEvents();
            await _vm.LoadService();
        }

        private void ServiceDetailView_Unloaded(object sender, RoutedEventArgs e)
        {
            // Paired with the re-subscription in Loaded, so a later unload fires this handler
            // exactly once.
            Unloaded -= ServiceDetailView_Unloaded;

            _vm?.UnSubscribeEvents();

            ((IDisposable)_vm)?.Dispose();

            DataContext = null;
            _vm = null;
        }
    }
}
