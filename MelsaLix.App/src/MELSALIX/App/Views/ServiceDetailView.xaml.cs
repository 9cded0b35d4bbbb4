/*
 * Shows one service by its subId: the constructor builds the view model with a DialogService, then
 * queues event subscription and LoadService at Input priority so they run after construction
 * returns. Errors from construction and from the queued load are logged rather than rethrown.
 * Unloaded unsubscribes events, disposes the view model and clears the DataContext.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Telsavex.Core.Configurations;
using Telsavex.Core.Constants;
using Telsavex.Core.Notification;
using Telsavex.Core.Utils;
using CommunityToolkit.Mvvm.Messaging;
using Telsavex.Core.Animations;
using Telsavex.Core.Helpers;
using Telsavex.Core.Services;
using MELSALIX.App.Services;
using MELSALIX.App.ViewModels;
using MELSALIX.App.Navigation;

namespace MELSALIX.App.Views
{
	/// <summary>
	/// ServiceDetailView.xaml에 대한 상호 작용 논리
	/// </summary>
	public partial class ServiceDetailView : UserControl
	{
		private ServiceDetailViewModel _vm;
		public ServiceDetailView(string subId)
		{
			try
			{
				InitializeComponent();
				_vm = new ServiceDetailViewModel(subId, new DialogService());
				DataContext = _vm;

				Unloaded += ServiceDetailView_Unloaded;

				// The try sits inside the async lambda, so it also catches failures that occur
				// after the await.
				Dispatcher.BeginInvoke(new Action(async () =>
				{
					try
					{
						_vm.SubscribeEvents();
						await _vm.LoadService();
					}
					catch (Exception ex)
					{
						LogManager.Instance.Log($"ServiceDetailView Load error: {ex.Message}");
					}
				}), System.Windows.Threading.DispatcherPriority.Input);
			}
			catch (Exception ex)
			{
				LogManager.Instance.Log($"Exception:::: {ex.Message}");
			}

			
		}

		private async void ServiceDetailView_Loaded(object sender, RoutedEventArgs e)
		{
			_vm.SubscribeEvents();
			await _vm.LoadService();
		}

		private void ServiceDetailView_Unloaded(object sender, RoutedEventArgs e)
		{
			// UnSubscribeEvents mirrors the SubscribeEvents call and runs before Dispose.
			Unloaded -= ServiceDetailView_Unloaded;
			_vm?.UnSubscribeEvents();
			_vm?.Dispose();
			this.DataContext = null;
			_vm = null;
		}
	}
}
