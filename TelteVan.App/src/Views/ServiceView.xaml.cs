/*
 * Lists services in pages, the same way as the notice list. The first 20 load on Loaded, more load
 * at the bottom of the scroll, and clicking a service that is in use navigates to a detail view.
 * One detail view is created on the first such click and reused for later clicks until Unloaded
 * drops it.
 */
using TelteVan.App.Common;
using TelteVan.App.ViewModels;
using TelteVan.App.Views.MessageBox;
using Telsavex.Core.Services;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace TelteVan.App.Views
{
    public partial class ServiceView : UserControl
    {
        private readonly ServiceViewModel _serviceViewModel;

        ServiceDetailView _serviceDetailView;

        public ServiceView()
        {
            InitializeComponent();
            _serviceViewModel = new ServiceViewModel();
            DataContext = _serviceViewModel;

            Loaded += ServiceView_Loaded;
            Unloaded += ServiceView_Unloaded;
        }


        private async void ServiceView_Loaded(object sender, RoutedEventArgs e)
        {
            await _serviceViewModel.LoadServices(1, 20);
        }

        private void ServiceView_Unloaded(object sender, RoutedEventArgs e)
        {
            Loaded -= ServiceView_Loaded;
            Unloaded -= ServiceView_Unloaded;

            // Dropping the cached detail view makes the next click after this point build a new
            // one.
            _serviceDetailView = null;

            ((IDisposable)_serviceViewModel)?.Dispose();

            DataContext = null;
        }

        private async void OnServiceClick(object sender, MouseButtonEventArgs e)
        {
            if (Application.Current.MainWindow is MainWindow mainWindow && sender is FrameworkElement element && element.DataContext is ServiceItemModel service)
            {
                // Returning here skips setting Handled, so clicks on unused services keep routing.
                if (!service.IsUsed)
                {
                    return;
                }

                // Built from the SubId of the first service clicked, then reused as is for later
                // clicks while this view lives.
                if (_serviceDetailView == null)
                {
                    _serviceDetailView = new ServiceDetailView(service.SubId);
                }

                await mainWindow.NavigateToPage(_serviceDetailView);
            }
            e.Handled = true;
        }

        private async void ScrollService_Change(object sender, ScrollChangedEventArgs e)
        {
            // Only user scrolling counts; content growth and viewport resizing are ignored, as in
            // the notice list.
            if (e.ExtentHeightChange != 0 || e.ViewportHeightChange != 0)
                return;

            if (sender is not ScrollViewer sv)
                return;

            if (sv.ScrollableHeight == 0)
                return;

            // An offset of 150 out of 300 gives 0.5 and does nothing; reaching the end gives 1.
            double progress = sv.VerticalOffset / sv.ScrollableHeight;

            // IsMoreLoading keeps overlapping page requests from starting.
            if (progress >= 1 && !_serviceViewModel.IsMoreLoading)
            {
                await _serviceViewModel.LoadServicesMore();
            }
        }
    }
}
