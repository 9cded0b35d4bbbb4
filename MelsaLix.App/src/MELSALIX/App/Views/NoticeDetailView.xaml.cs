/*
 * Shows one notice by ID: the constructor builds its view model, Loaded hands the RichTextBox to
 * that view model and awaits LoadNotice, logging any failure. Unloaded detaches both handlers,
 * replaces the document with an empty FlowDocument, disposes the view model if it implements
 * IDisposable and clears the references.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Telsavex.Core.Configurations;
using Telsavex.Core.Services;
using Telsavex.Core.Utils;
using Telsavex.Core.Web.SEVEN;
using MELSALIX.App.ViewModels;
using MELSALIX.App.Navigation;
using Clipboard = System.Windows.Clipboard;

namespace MELSALIX.App.Views
{
	/// <summary>
	/// NoticeDetailView.xaml에 대한 상호 작용 논리
	/// </summary>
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

		private async void NoticeDetailView_Loaded(object sender, System.Windows.RoutedEventArgs e)
		{
			try
			{
				// The control is assigned before LoadNotice is awaited, so the view model has it
				// while loading.
				_vm.RichTextBox = this.RichText;
				await _vm.LoadNotice();
			}
			catch (Exception ex)
			{
				LogManager.Instance.Log($"NoticeDetailView_Loaded error: {ex.Message}");
			}
		}

		private void NoticeDetailView_Unloaded(object sender, System.Windows.RoutedEventArgs e)
		{
			this.Loaded -= NoticeDetailView_Loaded;
			this.Unloaded -= NoticeDetailView_Unloaded;
			// Replacing the document drops the loaded notice content from the control.
			this.RichText.Document = new FlowDocument();
			(_vm as IDisposable)?.Dispose();
			this.DataContext = null;
			_vm = null;
		}
	}
}
