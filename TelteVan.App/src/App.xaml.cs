/*
 * Starts the app as a single, elevated instance with a tray icon, then opens the main window. A
 * named mutex detects a second launch. A launch with command-line arguments saves them to a file
 * and exits. A second launch without arguments posts a registered window message to the first
 * instance's windows. A launch without administrator rights starts an elevated copy of itself and
 * exits. Otherwise startup sets up secure settings, the VPN singleton and an update check, shows
 * the main window and hooks the thread's message loop so the posted message brings a window
 * forward.
 */
using TelteVan.App.ViewModels;
using TelteVan.App.Views;
using Telsavex.Core.Security;
using Telsavex.Core.Services;
using Telsavex.Core.Utils;
using ObnoRel.Helper;
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Forms;

namespace TelteVan.App
{
    public partial class App : System.Windows.Application
    {
        private const string MAIN_VIEW_NAME = "MainWindow";
        public static AppState State { get; } = new AppState();
        /// <summary>
        /// Static, so the mutex stays reachable for the life of the process and the ownership taken
        /// in OnStartup lasts until exit.
        /// </summary>
        private static Mutex? _mutex;
        private MainWindow _window = null;
        /// <summary>
        /// RegisterWindowMessage returns the same id for the same string in every process on the
        /// desktop, so the second launch and the running instance agree on this id.
        /// </summary>
        private static readonly int ShowAppMessage = RegisterWindowMessage("show_TelteVan");
        private NotifyIcon? _notifyIcon;
        private TelteVan.App.Views.TrayMenu? _trayMenu;
        public bool _isExit = false;

        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        private static extern int RegisterWindowMessage(string lpString);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool PostMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        public NotifyIcon? TrayIcon => _notifyIcon;
        public TrayMenu? TrayMenu => _trayMenu;

        protected override async void OnStartup(StartupEventArgs e)
        {
            // isNew is true only when this process created the mutex, and only then does it own
            // it.
            _mutex = new Mutex(true, "TelteVan", out var isNew);

            // Arguments are checked before the instance test, so a launch with arguments never
            // shows or activates a window, even when it is the first instance.
            if (e.Args.Length > 0)
            {
                ProcessArguments(e.Args);
                Shutdown();
                return;
            }

            if (!isNew)
            {
                ActivateExistingInstance();
                Shutdown();
                return;
            }

            if (!IsRunAsAdministrator())
            {
                // The mutex is let go and closed first, so the elevated copy is the first instance;
                // this one shuts down either way.
                _mutex.ReleaseMutex();
                _mutex.Dispose();
                _mutex = null;
                RestartAsAdmin();
                Shutdown();
                return;
            }

            base.OnStartup(e);

            // Turns off hardware rendering for the whole process; it is set before any window is
            // created.
            System.Windows.Media.RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;

            try
            {
                string path = AppDomain.CurrentDomain.BaseDirectory;
                // The icon is loaded from Assets\Icon.ico under the base directory. Any failure is
                // caught and leaves _notifyIcon null, so startup goes on without a tray icon.
                _notifyIcon = new NotifyIcon
                {
                    Icon = new Icon(Path.Combine(path, @"Assets", "Icon.ico")),
                    Visible = true,
                    Text = "TelteVan",
                };
                _notifyIcon.MouseDown += NotifyIcon_MouseDown;
                _notifyIcon.DoubleClick += (s, args) => ShowMainWindow();
            }
            catch
            {
                LogManager.Instance.Log("트레이 생성 오류 발생");
                _notifyIcon = null;
            }

            // 1) 보안 초기화(DPAPI 전역 인스턴스)
            SecureSettings.Initialize(new SecureOptions
            {
                BrandName = "TelteVan",
                HomeURL = "https://www.brand.example",
                AdmURL = "https://adm.brand.example",
                // 같은 PC에서 서로 복호화 가능하도록 동일 Entropy 권장
                Entropy = Encoding.UTF8.GetBytes("ENTROPY_PLACEHOLDER"),
                Scope = System.Security.Cryptography.DataProtectionScope.LocalMachine,
                DefaultConnectSelected = "사용 안함",
                DefaultDisConnectSelected = "사용 안함",
                AppVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version!.ToString()
            });

            // 2) VPN 싱글턴 초기화
            VpnConnection.Initialize("TelteVan");

            // 3) 설정 매니저
            SettingManager settings = new SettingManager("TelteVan");

            // 4) 업데이트 확인
            await settings.CheckForUpdatesAsync("Updater", 1);
            // Runs only after the update check completes; the await returns control to the
            // dispatcher until then.
            StartWindow();
        }

        /// <summary>
        /// A right click toggles the menu, using the menu's own _isTrayMenuOpen flag as the open
        /// state.
        /// </summary>
        private void NotifyIcon_MouseDown(object? sender, System.Windows.Forms.MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Right) return;

            // 메뉴 토글
            if (_trayMenu is not null && _trayMenu._isTrayMenuOpen)
            {
                _trayMenu.Hide();
                _trayMenu._isTrayMenuOpen = false;
                return;
            }

            // The menu is created on the first right click and reused afterwards.
            _trayMenu ??= new TelteVan.App.Views.TrayMenu();
            ShowTrayMenu();
            _trayMenu._isTrayMenuOpen = true;
        }

        private void ShowTrayMenu()
        {
            ScaleParseHelper.getMouseCursorPosition(out var cursor);

            // Puts the menu's bottom-right corner at the cursor, 10 lower. For example, cursor
            // (1900, 1060) and a 200×300 menu give Left 1700 and Top 770, so the bottom edge is at
            // 1070.
            _trayMenu!.Left = cursor.X - _trayMenu.Width;
            _trayMenu.Top = cursor.Y - _trayMenu.Height + 10;
            _trayMenu.Topmost = true;
            _trayMenu.Show();
            _trayMenu.Activate();
            _trayMenu.Focusable = true;
            _trayMenu.Focus();
        }

        private void ShowMainWindow()
        {
            // In WPF, MainWindow defaults to the first Window created, which is the one made in
            // StartWindow.
            if (Current.MainWindow == null) return;
            if (!Current.MainWindow.IsVisible)
                Current.MainWindow.Show();
            if (Current.MainWindow.WindowState == WindowState.Minimized)
                Current.MainWindow.WindowState = WindowState.Normal;
            Current.MainWindow.Activate();
        }

        private async void ExitApp()
        {
            // The VPN is disconnected before the tray icon is hidden and shutdown begins.
            await VpnConnection.Instance?.DisconnectAsync();
            _isExit = true;
            _notifyIcon!.Visible = false;
            Current.Shutdown();
        }

        private static void ActivateExistingInstance()
        {
            // Finds windows by exact title. "Main" is the title StartWindow gives. A message is
            // posted to each window that is found, without waiting for it.
            var mainWindowHandle = FindWindow(null, "Main");
            if (mainWindowHandle != IntPtr.Zero)
                PostMessage(mainWindowHandle, (uint)ShowAppMessage, IntPtr.Zero, IntPtr.Zero);
            var loginWindowHandle = FindWindow(null, "Login");
            if (loginWindowHandle != IntPtr.Zero)
                PostMessage(loginWindowHandle, (uint)ShowAppMessage, IntPtr.Zero, IntPtr.Zero);
        }

        private bool IsRunAsAdministrator()
        {
            var id = WindowsIdentity.GetCurrent();
            var p = new WindowsPrincipal(id);
            // With UAC, an administrator running unelevated gets false here.
            return p.IsInRole(WindowsBuiltInRole.Administrator);
        }

        private static bool RestartAsAdmin()
        {
            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = Process.GetCurrentProcess().MainModule.FileName,
                    UseShellExecute = true,
                    Verb = "runas"
                };
                // The runas verb asks for elevation. If the user declines, Process.Start throws,
                // and the error is logged and false is returned.
                Process.Start(psi);
                return true;
            }
            catch (Exception ex)
            {
                LogManager.Instance.Log($"[Elevate] {ex}");
                return false;
            }
        }

        private void StartWindow()
        {
            _window = new MainWindow() { Title = "Main" };
            _window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            _window.Show();
            // Setting Topmost and then clearing it brings the window to the front once without
            // leaving it always on top.
            _window.Topmost = true;
            _window.Activate();
            _window.Topmost = false;
            // The hook is added only after the main window exists, so the show message is handled
            // only from then on.
            System.Windows.Interop.ComponentDispatcher.ThreadPreprocessMessage += HandleMessage;
        }

        private static void ProcessArguments(string[] args)
        {
            try
            {
                // Arguments are joined with single spaces, so ["a", "b c"] becomes "a b c" and
                // word boundaries inside arguments are lost. The file is overwritten on each
                // launch.
                var joined = string.Join(" ", args);
                var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"Key\Command.txt");
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.WriteAllText(path, joined);
            }
            catch (Exception ex)
            {
                LogManager.Instance.Log("[Args][Fail] " + ex.Message);
            }
        }

        private void HandleMessage(ref System.Windows.Interop.MSG msg, ref bool handled)
        {
            if (msg.message != ShowAppMessage) return;
            // The first loaded window in Current.Windows is restored, falling back to MainWindow;
            // this can be a login window rather than the main one.
            var target = System.Linq.Enumerable.OfType<Window>(Current.Windows)
                               .FirstOrDefault(w => w.IsLoaded) ?? Current.MainWindow;
            if (target == null) return;

            if (target.Visibility != System.Windows.Visibility.Visible)
                target.Visibility = System.Windows.Visibility.Visible;
            if (target.WindowState != WindowState.Normal)
                target.WindowState = WindowState.Normal;

            // 탑 타임 액티베이트
            if (_window!= null)
            {
                var prevTopmost = _window.Topmost;
                // Restores the earlier Topmost value so the brief raise does not change the
                // window's normal stacking.
                _window.Topmost = true; _window.Activate(); _window.Topmost = prevTopmost;
            }
            // Marks the message as processed for the other preprocess handlers.
            handled = true;
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // Disposing the NotifyIcon removes it from the notification area when the app exits.
            _notifyIcon?.Dispose();
            base.OnExit(e);
        }
    }
}
