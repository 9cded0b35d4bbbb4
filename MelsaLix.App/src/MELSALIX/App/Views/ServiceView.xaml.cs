/*
 * Code-behind for the service list. It follows the same pattern as the notice list: the first 20
 * items load on Loaded, more load at the bottom of the scroll, and the view model is disposed on
 * Unloaded. Only items marked in use open a ServiceDetailView, keyed by SubId.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MELSALIX.App.ViewModels;
using Eonevpn.Core.Services;
using Eonevpn.Core.Services.Interface;
using Eonevpn.Core.ViewModels.Interface;

namespace MELSALIX.App.Views
{
    public partial class ServiceView : UserControl
    {
        private readonly ServiceViewModel _serviceViewModel;
        private ServiceDetailView _serviceDetailView;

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
            // Runs on every Loaded event and always starts again from page 1.
            await _serviceViewModel.LoadServices(1, 20);
        }
        private void ServiceView_Unloaded(object sender, RoutedEventArgs e)
        {
            Loaded -= ServiceView_Loaded;
            Unloaded -= ServiceView_Unloaded;
            _serviceDetailView = null;
            // After this point the instance stops loading, because the view model is disposed and
            // both handlers are detached.
            _serviceViewModel?.Dispose();
            DataContext = null;
        }

        private async void OnServiceClick(object sender, MouseButtonEventArgs e)
        {
            if (Application.Current.MainWindow is MainWindow mainWindow
                && sender is FrameworkElement element
                && element.DataContext is ServiceItemModel serviceItemModel)
            {
                // The early return also skips e.Handled, so clicks on unused items keep routing to
                // other handlers.
                if (!serviceItemModel.IsUsed)
                    return;
                _serviceDetailView = new ServiceDetailView(serviceItemModel.SubId);
                await mainWindow.NavigateToPage(_serviceDetailView);
            }
            // Set after a navigation, and also when the sender or its data does not match.
            e.Handled = true;
        }
        private async void ScrollService_Change(object sender, ScrollChangedEventArgs e)
        {
            // 스크롤뷰에 컨텐츠 크기변화와 뷰포트 크기 변화가 아니라면, 
            // 실제 스크롤바만 움직인 경우를 체크하여 컨텐츠를 추가 로드하는 함수.
            if (e.ExtentHeightChange != 0 || e.ViewportHeightChange != 0)
                return;

            if (sender is not ScrollViewer scrollviewer)
                return;

            // This guard prevents dividing by zero when everything fits in the viewport.
            if (scrollviewer.ScrollableHeight == 0)
                return;

            // A value of 1 means the scroll is at the end, for example offset 300 of 300. The
            // IsMoreLoading check stops overlapping requests.
            if (scrollviewer.VerticalOffset / scrollviewer.ScrollableHeight >= 1)
                if(_serviceViewModel.IsMoreLoading == false)
                    await _serviceViewModel.LoadServicesMore();
        }
    }
}
