/*
 * Shows one notice by its id. The view model is built in the constructor; on Loaded it is given
 * the RichText control and loads the notice, and on Unloaded the document is cleared, the view
 * model disposed and both handlers detached.
 */
using TelteVan.App.ViewModels;
using TelteVan.App.Views.MessageBox;
using Telsavex.Core;
using Telsavex.Core.Services;
using Telsavex.Core.Utils;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace TelteVan.App.Views
{
    public partial class NoticeDetailView : UserControl
    {
        private NoticeDetailViewModel _vm;
        public NoticeDetailView(int noticeId)
        {
            InitializeComponent();

            _vm = new NoticeDetailViewModel(noticeId);
            this.DataContext = _vm;
            this.Loaded += NoticeDetailView_Loaded;
            this.Unloaded += NoticeDetailView_Unloaded;
        }

        private async void NoticeDetailView_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // The control is handed over before LoadNotice is awaited.
                _vm.RichTextBox = RichText;
                await _vm.LoadNotice();
            }
            catch (Exception ex)
            {
                // Failures are only logged; the view stays open with whatever content was already
                // in place.
                LogManager.Instance.Log($"NoticeDetailView_Loaded error: {ex.Message}");
            }
        }

        private void NoticeDetailView_Unloaded(object sender, RoutedEventArgs e)
        {
            Loaded -= NoticeDetailView_Loaded;
            Unloaded -= NoticeDetailView_Unloaded;

            // Replacing the document drops whatever content the control held for this notice.
            RichText.Document = new System.Windows.Documents.FlowDocument();

            ((IDisposable)_vm)?.Dispose();

            DataContext = null;
            _vm = null;
        }
    }
}
