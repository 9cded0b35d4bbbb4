/*
 * Lists notices in pages: the first 20 load on Loaded, more load when the list is scrolled to the
 * bottom, and a click opens a NoticeDetailView through the main window. Unloaded detaches the
 * handlers, drops the detail view and disposes the view model.
 */
using TelteVan.App.ViewModels;
using TelteVan.App.Views.MessageBox;
using Telsavex.Core.Services;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace TelteVan.App.Views
{
    public partial class NoticeView : UserControl
    {
        private readonly NoticeViewModel _noticeViewModel;

        NoticeDetailView _noticeDetailView;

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

            // Page 1 with 20 items; later pages come from LoadNoticesMore as the user scrolls.
            await _noticeViewModel.LoadNotices(1, 20);
        }

        private void NoticeView_Unloaded(object sender, RoutedEventArgs e)
        {
            Loaded -= NoticeView_Loaded;
            Unloaded -= NoticeView_Unloaded;

            _noticeDetailView = null;

            ((IDisposable)_noticeViewModel)?.Dispose();

            DataContext = null;
        }

        private async void OnNoticeClick(object sender, MouseButtonEventArgs e)
        {
            if (Application.Current.MainWindow is MainWindow mainWindow && sender is FrameworkElement element && element.DataContext is NoticeItemModel notice)
            {
                // No is nullable, and the cast to int below relies on this check to skip items
                // without a number.
                if (notice == null || notice.No == null) return;

                // A new detail view is built on every click, so each opening loads its notice
                // fresh.
                _noticeDetailView = new NoticeDetailView((int)notice.No);
                await mainWindow.NavigateToPage(_noticeDetailView);
            }
            // Set even when nothing was opened, so the click never routes further.
            e.Handled = true;
        }

        private async void ScrollNotice_Change(object sender, ScrollChangedEventArgs e)
        {
            // Changes caused by new content or viewport resizing are ignored, so appending a page
            // does not itself trigger another load.
            if (e.ExtentHeightChange != 0 || e.ViewportHeightChange != 0)
                return;

            if (sender is not ScrollViewer sv)
                return;

            // Content that fits the viewport has nothing to scroll, and skipping it also avoids
            // dividing by zero below.
            if (sv.ScrollableHeight == 0)
                return;

            // 0 at the top and 1 at the bottom; an offset of 300 out of 300 scrollable gives 1 and
            // asks for the next page.
            double progress = sv.VerticalOffset / sv.ScrollableHeight;

            // IsMoreLoading keeps a second request from starting while one is still running.
            if (progress >= 1 && !_noticeViewModel.IsMoreLoading)
            {
                await _noticeViewModel.LoadNoticesMore();
            }
        }
    }
}
