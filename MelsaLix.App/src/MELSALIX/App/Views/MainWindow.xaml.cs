/*
 * Hosts the main content area: the constructor shows the service entry page, Loaded creates the
 * MainViewModel as DataContext, and Unloaded disposes the current page's view model and its own
 * before detaching. App-wide Alt-key hotkeys are caught through an InputManager pre-process hook
 * added once the window source is initialized and removed on unload. Pages are swapped by
 * NavigateToPage with a slide transition, and dim and close behaviour use a counter and
 * hide-on-close.
 */
using MELSALIX.App.Services;
using MELSALIX.App.Views.Fragments;
using Telsavex.Core.Animations;
using Telsavex.Core.Configurations;
using Telsavex.Core.Configurations.GConfig;
using Telsavex.Core.Constants;
using Telsavex.Core.Notification;
using Telsavex.Core.Security;
using Telsavex.Core.Services;
using Telsavex.Core.Utils;
using CommunityToolkit.Mvvm.Messaging;
using MELSALIX.App.ViewModels;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using MELSALIX.App.Navigation;
using Key = System.Windows.Input.Key;
using MELSALIX.App.Views.Fragments.Modals;

namespace MELSALIX.App.Views
{
    /// <summary>
    /// MainWindow.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Created on Loaded, not in the constructor, so hotkeys are ignored until then because
        /// OnPreProcessInput requires a MainViewModel DataContext.
        /// </summary>
        private MainViewModel _viewModel;
        private int _dimCount = 0;
		public MainWindow()
        {
            InitializeComponent();
            ContentArea.Content = PageFactory.CreateServiceEntry();

            this.Loaded += MainWindow_Loaded;
            this.Unloaded += MainWindow_Unloaded;
        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            _viewModel = new MainViewModel(new DialogService());
            this.DataContext = _viewModel;
        }

        private void MainWindow_Unloaded(object sender, RoutedEventArgs e)
        {
            // InputManager.Current is shared by the whole application, so without removal the hook
            // would keep running and referencing this window.
            InputManager.Current.PreProcessInput -= OnPreProcessInput;

            if(ContentArea.Content is FrameworkElement child)
            {
                // The hosted page's view model is disposed before the content is cleared, since
                // this window created the page.
                if(child.DataContext is IDisposable childDisposable)
                {
                    childDisposable.Dispose();
                }
            }
            ContentArea.Content = null;

            _viewModel?.Dispose();
            _viewModel = null;

            this.Loaded -= MainWindow_Loaded;
            this.Unloaded -= MainWindow_Unloaded;
            this.DataContext = null;
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            InputManager.Current.PreProcessInput += OnPreProcessInput;
        }
        /// <summary>
        /// Sees every input in the application; it passes on only preview key-downs with Alt held,
        /// while this window is active and has its view model.
        /// </summary>
        private void OnPreProcessInput(object sender, PreProcessInputEventArgs e)
        {
            var keyEvent = (e.StagingItem.Input as KeyEventArgs);

            if (keyEvent == null)
            {
                return; 
            }

            if (keyEvent.RoutedEvent != Keyboard.PreviewKeyDownEvent)
            {
                return;
            }

            var modifiers = Keyboard.Modifiers;

            // ALT 키가 눌렸는지 체크
            if ((modifiers & ModifierKeys.Alt) != ModifierKeys.Alt)
            {
                return;
            }

            if (!IsActive)
            {
                return;
            }

            if (!(this.DataContext is MainViewModel vm))
            {
                return;
            }

            // With Alt held WPF reports Key.System and puts the real key in SystemKey; for example
            // Alt+1 arrives as Key.System with SystemKey D1, so key becomes D1.
            Key key = (keyEvent.Key == Key.System) ? keyEvent.SystemKey : keyEvent.Key;

            if (vm.TryHandleHotKey(key))
            {
                // Marking the event handled stops the key from being processed further.
                keyEvent.Handled = true;
            }
        }

		protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
		{
			base.OnClosing(e);
		}

		public async Task NavigateToPage(UserControl page, bool isBackward = false)
        {
            // Only the type is compared, so navigating to a new instance of the current page type,
            // such as another NoticeDetailView, is ignored.
            if (ContentArea.Content?.GetType() == page.GetType())
            {
                return;
            }
            // The current page is recorded before the transition is awaited.
            App.State.CurrentPage = page;
            await PageTransitionHelper.SlideTransitionAsync(ContentArea, page, isBackward);
        }

        public void ShowDim(bool show)
        {
            if(show)
            {
                // Counts nested dim requests; the layer stays visible until every show is matched
                // by a hide, and the count never drops below 0.
                _dimCount++;
            }
            else
            {
                _dimCount = Math.Max(0, _dimCount - 1);
            }

            DimLayer.Visibility = _dimCount > 0
            ? Visibility.Visible
            : Visibility.Collapsed;
        }

        private void FocusOut(object sender, MouseButtonEventArgs e)
        {
            FocusManager.SetFocusedElement(FocusManager.GetFocusScope(this), null);
            Keyboard.ClearFocus();
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Unless the App has set _isExit, closing is cancelled and the window only hidden.
            if (!((App)Application.Current)._isExit)
            {
                e.Cancel = true;
                this.Hide();
            }
        }
    }
}
