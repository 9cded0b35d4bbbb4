/*
 * Code-behind for the side menu that marks the button of the current section and hides itself on
 * some detail pages. It reads App.State.CurrentPage once at construction and again on every
 * CurrentPage change. It also reads the member type from SecureSettings on each of those changes.
 * The three menu handlers navigate through the main window, and the home link opens the configured
 * address in the shell.
 */
using MELSALIX.App.Navigation;
using MELSALIX.App.Services;
using MELSALIX.App.Services.Interface;
using Eonevpn.Core.Security;
using Eonevpn.Core.Utils;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace MELSALIX.App.Views.Fragments
{
    public partial class NavigationPanel : UserControl
    {
        private readonly IDialogService _dialogService;

        public NavigationPanel()
        {
            InitializeComponent();
            _dialogService = new DialogService();
            // This runs before the subscription, so the tags and visibility are correct before any
            // change is raised.
            ApplyCurrentPage();
            // App.State outlives this panel, so the handler is removed on Unloaded; otherwise the
            // state would keep the panel alive and keep updating it.
            App.State.PropertyChanged += OnStatePropertyChanged;
            Unloaded += NavigationPanel_Unloaded;
        }

        private void OnStatePropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(App.State.CurrentPage))
                ApplyCurrentPage();
        }

        private void NavigationPanel_Unloaded(object sender, RoutedEventArgs e)
        {
            Unloaded -= NavigationPanel_Unloaded;
            App.State.PropertyChanged -= OnStatePropertyChanged;
        }

        private void ApplyCurrentPage()
        {
            var current = App.State.CurrentPage;

            // Set[메뉴버튼] = 메뉴화면 with Selected 테크, or null(비선택 상태)
            SERVICE.Tag = current is null ? "Selected" : (current is ServiceView || current is ServiceDetailView) ? "Selected" : null;
            // A null page selects the Service button only. Every other button's tag is cleared
            // unless its own list or detail page is shown.
            NOTICE.Tag = (current is NoticeView || current is NoticeDetailView) ? "Selected" : null;
            SETTING.Tag = (current is SettingView) ? "Selected" : null;

            // SetVisibility (메뉴패널)
            var identify = SecureSettings.Load();

            // [메인서버가입자] and [[서비스/공지]상세화면] = 메뉴패널 안보이도록
            bool condition1 =identify.MemberType == "main" && 
                (current is ServiceDetailView || current is NoticeDetailView);

            // [서브서버가입자] and [[공지]상세화면] = 메뉴패널 안보이도록
            bool condition2 = (identify.MemberType == "sub") &&
                (current is NoticeDetailView);

            // A "main" member loses the menu on both detail pages, and a "sub" member only on the
            // notice detail page. For example, a sub member on ServiceDetailView still sees the
            // panel, and any other member type always sees it.
            Visibility = (condition1 || condition2) ? Visibility.Collapsed : Visibility.Visible;
        }

        private async void ServiceButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (Application.Current.MainWindow is MainWindow mainWindow)
                {
                    var current = App.State.CurrentPage;
                    // Clicking the section already shown, either its list or its detail page, does
                    // nothing and creates no new page.
                    if (current is ServiceView || current is ServiceDetailView)
                        return;
                    // The Service entry page comes from PageFactory, while the other sections
                    // construct their views directly.
                    await mainWindow.NavigateToPage(PageFactory.CreateServiceEntry(), skipGuard: false);
                }
            }
            catch (System.Exception ex)
            {
                // These handlers are async void, so an exception that escaped would be raised on
                // the dispatcher; it is logged here instead.
                LogManager.Instance.Log($"ServiceButton_Click error: {ex.Message}");
            }
        }

        private async void NoticeButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (Application.Current.MainWindow is MainWindow mainWindow)
                {
                    var current = App.State.CurrentPage;
                    if (current is NoticeView || current is NoticeDetailView)
                        return;
                    await mainWindow.NavigateToPage(new NoticeView(), skipGuard: false);
                }
            }
            catch (System.Exception ex)
            {
                LogManager.Instance.Log($"NoticeButton_Click error: {ex.Message}");
            }
        }

        private async void SettingButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (Application.Current.MainWindow is MainWindow mainWindow)
                {
                    if (App.State.CurrentPage is SettingView)
                        return;
                    await mainWindow.NavigateToPage(new SettingView(), skipGuard: false);
                }
            }
            catch (System.Exception ex)
            {
                LogManager.Instance.Log($"SettingButton_Click error: {ex.Message}");
            }
        }
        private void HomePageLink_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The page opens through the shell. A null HomeURL becomes an empty string, which
                // Process.Start refuses; the error is logged.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(SecureSettings.Options.HomeURL ?? "") { UseShellExecute = true });
            }
            catch (System.Exception ex)
            {
                LogManager.Instance.Log($"HomePageLink_Click error: {ex.Message}");
            }
        }
    }
}
