/*
 * Code-behind for the notice list. It loads the first page when the view loads, opens a detail
 * page when an item is clicked, and requests more items when the scroll reaches the bottom.
 * Unloading detaches the handlers and disposes the view model.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MELSALIX.App.ViewModels;
using MELSALIX.App.Views.MessageBox;
using Eonevpn.Core.Services.Interface;

namespace MELSALIX.App.Views
{
    public partial class NoticeView : UserControl
    {
        private readonly NoticeViewModel _noticeViewModel;
        private NoticeDetailView _noticeDetailView;

        public NoticeView()
        {
            InitializeComponent();
            _noticeViewModel = new NoticeViewModel();
            DataContext = _noticeViewModel;
            Loaded += NoticeView_Loaded;
            Unloaded += NoticeView_Unloaded;
        }

        private async void NoticeView_Loaded(object sender, RoutedEventArgs e)
        {
            // Requests page 1 with 20 items each time Loaded fires.
            await _noticeViewModel.LoadNotices(1, 20);
        }

        private void NoticeView_Unloaded(object sender, RoutedEventArgs e)
        {
            Loaded -= NoticeView_Loaded;
            Unloaded -= NoticeView_Unloaded;
            _noticeDetailView = null;
            // The view model is disposed here and the handlers are removed, so this instance does
            // no further loading after it leaves the tree.
            _noticeViewModel?.Dispose();
            DataContext = null;
        }

        private async void OnNoticeClick(object sender, MouseButtonEventArgs e)
        {
            if (Application.Current.MainWindow is MainWindow mainWindow
                && sender is FrameworkElement element
                && element.DataContext is Eonevpn.Core.Services.NoticeItemModel noticeItemModel
                && noticeItemModel.No is not null)
            {
                // No is nullable, so it is cast only after the null check above.
                _noticeDetailView = new NoticeDetailView((int)noticeItemModel.No);
                await mainWindow.NavigateToPage(_noticeDetailView);
            }
            // The click is marked handled even when no navigation happened.
            e.Handled = true;
        }

        private async void ScrollNotice_Change(object sender, ScrollChangedEventArgs e)
        {
            // 스크롤뷰에 컨텐츠 크기변화와 뷰포트 크기 변화가 아니라면, 
            // 실제 스크롤바만 움직인 경우를 체크하여 컨텐츠를 추가 로드하는 함수.
            if (e.ExtentHeightChange != 0 || e.ViewportHeightChange != 0)
                return;

            if (sender is not ScrollViewer scrollviewer)
                return;

            // This guard avoids dividing by zero when the content fits without scrolling.
            if (scrollviewer.ScrollableHeight == 0)
                return;

            // The ratio reaches 1 only at the bottom, for example offset 480 of 480. IsMoreLoading
            // stops a second request while one is running.
            if (scrollviewer.VerticalOffset / scrollviewer.ScrollableHeight >= 1)
                if (_noticeViewModel.IsMoreLoading == false)
                    await _noticeViewModel.LoadNoticesMore();
        }
    }
}
