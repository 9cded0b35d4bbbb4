/*
 * Hosts the app shell. It starts on a login view and, when the shared App.State login flag
 * changes, shows or hides navigation and resizes the window. It swaps pages with a slide
 * transition, keeps a counted dim overlay, and sends Alt key presses to the view model as hotkeys.
 * The view model is created on Loaded and the app-wide input hook is attached in
 * OnSourceInitialized; Unloaded releases both, along with the state subscription and the current
 * page's disposable data context. Closing only hides the window unless the application is exiting.
 */
using TelteVan.App.ViewModels;
using TelteVan.App.Views.Fragments;
using TelteVan.App.Common;
using TelteVan.App.Services;
using Telsavex.Core.Utils;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Effects;
using System.Linq;
using System.Threading.Tasks;
using Telsavex.Core.Animations;
using System.Windows.Input;

namespace TelteVan.App.Views
{
    public partial class MainWindow : Window
    {
        private MainViewModel _viewModel;
        /// <summary>
        /// Number of outstanding ShowDim(true) calls; the overlay stays visible while this is above
        /// zero, so one caller hiding it does not cut short another's dim.
        /// </summary>
        private int _dimCount = 0;

        public MainWindow()
        {
            InitializeComponent();
            ContentArea.Content = new LoginView();
            Loaded += MainWindow_Loaded;
            Unloaded += MainWindow_Unloaded;

            // App.State is reached through the type, so this subscription is removed again in
            // MainWindow_Unloaded.
            App.State.PropertyChanged += OnAppStateChanged;
        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            _viewModel = new MainViewModel(new DialogService());
            DataContext = _viewModel;
        }

        private void OnAppStateChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only IsLogin changes matter here; notifications for any other property are ignored.
            if (e.PropertyName == nameof(App.State.IsLogin))
            {
                if (App.State.IsLogin)
                {
                    // Logged in gives visible navigation, a 412-wide control panel and a 492x492
                    // window; logged out collapses navigation, uses a 320-wide panel and a 400x552
                    // window.
                    NavigationPanel.Visibility = Visibility.Visible;
                    controlPanel.Width = 412;

                    Width = 492;
                    Height = 492;
                }
                else
                {
                    NavigationPanel.Visibility = Visibility.Collapsed;
                    controlPanel.Width = 320;

                    Width = 400;
                    Height = 552;
                }
            }
        }

        private void MainWindow_Unloaded(object sender, RoutedEventArgs e)
        {
            // Removes the process-wide input hook added in OnSourceInitialized, then disposes the
            // current page's data context when it is IDisposable before dropping the page.
            InputManager.Current.PreProcessInput -= OnPreProcessInput;
            App.State.PropertyChanged -= OnAppStateChanged;
            ((ContentArea.Content as FrameworkElement)?.DataContext as IDisposable)?.Dispose();
            ContentArea.Content = null;
            _viewModel?.Dispose();
            _viewModel = null;

            Loaded -= MainWindow_Loaded;
            Unloaded -= MainWindow_Unloaded;
            DataContext = null;
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            // PreProcessInput sees all input for the application before it is routed, so the Alt
            // shortcuts work whichever element has focus.
            InputManager.Current.PreProcessInput += OnPreProcessInput;
        }

        private void OnPreProcessInput(object sender, PreProcessInputEventArgs e)
        {

            // The checks below pass only key-down previews with Alt held, while this window is
            // active and its data context is the MainViewModel.
            if (e.StagingItem.Input is not KeyEventArgs keyEvent)
            {
                return;
            }

            if (keyEvent.RoutedEvent != Keyboard.PreviewKeyDownEvent)
            {
                return;
            }

            if ((Keyboard.Modifiers & ModifierKeys.Alt) != ModifierKeys.Alt)
            {
                return;
            }

            if (!IsActive)
            {
                return;
            }

            if (DataContext is not MainViewModel vm)
            {
                return;
            }

            // With Alt held WPF reports the key as Key.System and puts the real key in SystemKey,
            // e.g. Alt+N arrives as Key.System with SystemKey N.
            Key key = keyEvent.Key == Key.System ? keyEvent.SystemKey : keyEvent.Key;
            if (vm.TryHandleHotKey(key))
            {
                // The key is consumed only when the view model accepted it, so other Alt
                // combinations still reach focused controls.
                keyEvent.Handled = true;
            }
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            base.OnClosing(e);
        }

        public async Task NavigateToPage(UserControl page, bool isBackward = false)
        {
            // Compares types, not instances, so asking for a page of the same type as the one
            // shown does nothing even if it is a different object.
            if (ContentArea.Content?.GetType() == page.GetType())
                return;

            App.State.CurrentPage = page;

            await PageTransitionHelper.SlideTransitionAsync(ContentArea, page, isBackward);
        }

        public void ShowDim(bool show, bool login = false)
        {
            // Hiding clamps the count at zero, so extra hide calls cannot drive it negative and
            // swallow a later show.
            if (show) { _dimCount++; } else { _dimCount = Math.Max(0, _dimCount - 1); }
            if (_dimCount > 0)
            {
                DimLayer.Visibility = Visibility.Visible;
                // While the count stays above zero, even a hide call with login set makes the
                // loading indicator visible.
                if (login) LoginLoading.Visibility = Visibility.Visible;
            }
            else
            {
                DimLayer.Visibility = Visibility.Collapsed;
                if (login) LoginLoading.Visibility = Visibility.Collapsed;
            }
        }

        private void FocusOut(object sender, MouseButtonEventArgs e)
        {
            // Clears both the logical focus in the window's focus scope and the keyboard focus, so
            // a focused control loses focus when the user clicks elsewhere.
            FocusManager.SetFocusedElement(FocusManager.GetFocusScope(this), null);
            Keyboard.ClearFocus();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Unless the App's _isExit flag is set, closing is cancelled and the window is only
            // hidden, so it can be shown again later.
            if (!((App)Application.Current)._isExit)
            {
                e.Cancel = true;
                Hide();
            }
        }
    }
}
