/*
 * Starts the desktop app as one elevated instance with a tray icon, then opens the login window.
 * OnStartup runs in a fixed order: claim a named mutex, hand any command-line arguments to a file
 * and quit, signal an already running copy and quit, relaunch elevated if needed and quit, and
 * only then build the tray icon, initialize settings and the VPN connection, await an update check
 * and show the login window. Instances talk through one registered window message: a second launch
 * posts it to windows titled "Main" or "Login", and HandleMessage brings a window forward. OnExit
 * undoes the hook, icon, menu and mutex.
 */
using Telsavex.Core.Security;
using Telsavex.Core.Services;
using Telsavex.Core.Utils;
using MELSALIX.App.ViewModels;
using MELSALIX.App.Views;
using ObnoRel.Helper;
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Interop;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;

namespace MELSALIX.App
{
    public partial class App : Application
    {
        public static AppState State { get; } = new AppState();
        private const string MAIN_VIEW_NAME = "MainWindow";
        private static Mutex _mutex;
        /// <summary>
        /// True only when this process created the mutex and so owns it; OnExit releases it only in
        /// that case, because releasing a mutex the thread does not own throws.
        /// </summary>
        private static bool _ownsMutex;
        /// <summary>
        /// RegisterWindowMessage returns the same id in every process for the same string, so the
        /// sending and receiving instances agree on the message without a shared constant.
        /// </summary>
        private static readonly int ShowAppMessage = RegisterWindowMessage("show_MELSALIX");
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        static extern int RegisterWindowMessage(string lpString);

        [DllImport("user32.dll")]
        static extern bool PostMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        private LoginWindow _window;
        private NotifyIcon _notifyIcon;
        private TrayMenu _trayMenu;
        public NotifyIcon TrayIcon => _notifyIcon;
        public TrayMenu TrayMenu => _trayMenu;
        public bool _isExit = false;

        protected override async void OnStartup(StartupEventArgs e)
        {
            // With initiallyOwned set, this thread owns the mutex only when it was newly created;
            // isNewInstance is false when another process already holds the name.
            _mutex = new Mutex(true, "MELSALIX", out bool isNewInstance);
            _ownsMutex = isNewInstance;

            // Arguments are checked before the single-instance test, so a launch with arguments
            // writes them to Key/Command.txt and exits whether or not another copy is running.
            if (e.Args.Length > 0)
            {
                ProcessArguments(e.Args);
                Shutdown();
                return;
            }

            if (!isNewInstance)
            {
                ActivateExistingInstance();
                Shutdown();
                return;
            }

            if (!IsRunAsAdministrator())
            {
                // The mutex is let go and closed first, so the elevated copy (started without the
                // original arguments) is the first instance; this one shuts down either way.
                _mutex.ReleaseMutex();
                _mutex.Dispose();
                _mutex = null;
                RestartAsAdmin();
                Shutdown();
                return;
            }

            // Reached only on the path that goes on to show the login window.
            base.OnStartup(e);

            try
            {
                var baseDir = AppDomain.CurrentDomain.BaseDirectory;
                _notifyIcon = new NotifyIcon
                {
                    Icon = new Icon(System.IO.Path.Combine(baseDir, "Assets", "Icon.ico")),
                    Visible = true,
                    Text = "MELSALIX"
                };

                _notifyIcon.MouseDown += NotifyIcon_MouseDown;
                _notifyIcon.DoubleClick += (s, args) => ShowMainWindow();
            }
            catch
            {
                LogManager.Instance.Log("트레이 생성 오류 발생");
                _notifyIcon = null;
            }

            SecureSettings.Initialize(new SecureOptions
            {
                BrandName = "MELSALIX",
                HomeURL = "https://service.example",
                AdmURL = "https://adm.service.example",
                Entropy = Encoding.UTF8.GetBytes("ENTROPY_PLACEHOLDER"),
                Scope = DataProtectionScope.LocalMachine,
                DefaultConnectSelected = "사용 안함",
                DefaultDisConnectSelected = "사용 안함",
                AppVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString()
            });

            VpnConnection.Initialize("MELSALIX");

            var setting = new SettingManager("MELSALIX");
            // The await yields to the dispatcher, so the login window opens only after the update
            // check finishes.
            await setting.CheckForUpdatesAsync("Updater", 1);

            StartWindow();
        }

        private void NotifyIcon_MouseDown(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            // Right clicks toggle the menu: one shows it and sets the open flag, the next hides it
            // and clears the flag.
            if (e.Button != MouseButtons.Right) return;

            // 이미 TrayMenu가 열려있고 보임 상태라면 -> 숨기기만
            if (_trayMenu != null && _trayMenu._isTrayMenuOpen)
            {
                _trayMenu.Hide();
                _trayMenu._isTrayMenuOpen = false;
                return;
            }

            // 닫혀있거나 생성되지 않은 경우: 새로 생성해서 표시
            if (_trayMenu == null)
                _trayMenu = new TrayMenu();

            ShowTrayMenu();
            _trayMenu._isTrayMenuOpen = true;
        }

        private void ShowTrayMenu()
        {
            if (_trayMenu == null)
            {
                _trayMenu = new TrayMenu();
                _trayMenu.Closed += (s, e) => _trayMenu = null;
            }

            System.Drawing.Point cursorPos;
            ScaleParseHelper.getMouseCursorPosition(out cursorPos);

            // Puts the menu's bottom-right corner near the cursor: a cursor at (1900, 1060) and a
            // 200 by 300 menu give Left 1700 and Top 1060 - 300 + 10 = 770.
            _trayMenu.Left = cursorPos.X - _trayMenu.Width;
            _trayMenu.Top = cursorPos.Y - _trayMenu.Height + 10;

            _trayMenu.Topmost = true;
            _trayMenu.Show();
            _trayMenu.Activate();
            _trayMenu.Focusable = true;
            _trayMenu.Focus();
        }

        private void ShowMainWindow()
        {
            // Does nothing until Application.MainWindow has been set; otherwise restores it from
            // hidden or minimized before activating.
            if (Application.Current.MainWindow == null) return;

            if (!Application.Current.MainWindow.IsVisible)
            {
                Application.Current.MainWindow.Show();
            }

            if (Application.Current.MainWindow.WindowState == WindowState.Minimized)
            {
                Application.Current.MainWindow.WindowState = WindowState.Normal;
            }

            Application.Current.MainWindow.Activate();
        }

        private async void ExitApp()
        {
            // The VPN disconnect is awaited before the exit flag is set and Shutdown runs, so the
            // connection is closed first.
            await VpnConnection.Instance?.DisconnectAsync();

            _isExit = true;
            _notifyIcon.Visible = false;
            Shutdown();
        }

        private static void ActivateExistingInstance()
        {
            // Windows are matched by exact title, and both titles are tried so whichever window is
            // open receives the message.
            IntPtr mainWindowHandle = FindWindow(null, "Main");

            if (mainWindowHandle != IntPtr.Zero)
            {
                PostMessage(mainWindowHandle, (uint)ShowAppMessage, IntPtr.Zero, IntPtr.Zero);
            }

            IntPtr loginWindowHandle = FindWindow(null, "Login");

            if (loginWindowHandle != IntPtr.Zero)
            {
                PostMessage(loginWindowHandle, (uint)ShowAppMessage, IntPtr.Zero, IntPtr.Zero);
            }
        }

        bool IsRunAsAdministrator()
        {
            var identity = WindowsIdentity.GetCurrent();

            var principal = new WindowsPrincipal(identity);

            // Under UAC a non-elevated administrator token is reported as not in the
            // Administrators role, so this returns true only for an elevated process.
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }

        /// <summary>
        /// The "runas" verb with shell execute asks Windows to start this executable elevated with
        /// a UAC prompt; if the user declines, Process.Start throws, the error is logged and false
        /// is returned.
        /// </summary>
        static bool RestartAsAdmin()
        {
            try
            {
                ProcessStartInfo processInfo = new ProcessStartInfo
                {
                    FileName = Process.GetCurrentProcess().MainModule.FileName,
                    UseShellExecute = true,
                    Verb = "runas"
                };

                Process.Start(processInfo);
                return true;
            }
            catch (Exception ex)
            {
                LogManager.Instance.Log("[Elevate] " + ex);
                return false;
            }
        }

        void StartWindow()
        {
            _window = new LoginWindow
            {
                Title = "Login"
            };

            _window.WindowStartupLocation = WindowStartupLocation.CenterScreen;

            _window.Show();

            // Raising Topmost and lowering it after Activate pushes the login window above others
            // once without keeping it always on top.
            _window.Topmost = true;
            _window.Activate();
            _window.Topmost = false;

            // The hook is attached after the login window exists, so show requests from another
            // instance are handled only once startup has finished.
            ComponentDispatcher.ThreadPreprocessMessage += HandleMessage;
        }

        private static void ProcessArguments(string[] args)
        {
            try
            {
                // Joining with single spaces loses the original quoting: args "a b" and "c" become
                // "a b c", and each run overwrites the file.
                string commandText = string.Join(" ", args);
                var path = System.IO.Path.Combine(
                    AppDomain.CurrentDomain.BaseDirectory,
                    "Key",
                    "Command.txt"
                );

                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, commandText);
            }
            catch (Exception ex)
            {
                LogManager.Instance.Log("[Args][Fail] " + ex.Message);
            }
        }

        private void HandleMessage(ref MSG msg, ref bool handled)
        {
            if (msg.message != ShowAppMessage)
                return;

            // 현재 열려 있는 창 중 하나를 리터럴로 지정 (로그인 or 메인)
            var win = System.Windows.Application.Current.Windows
                       .OfType<Window>()
                       .FirstOrDefault(w => w.IsLoaded)
                   ?? System.Windows.Application.Current.MainWindow;

            if (win is null) return;

            // 가시화 + 맨 앞으로
            if (win.Visibility != System.Windows.Visibility.Visible)
                win.Visibility = System.Windows.Visibility.Visible;

            if (win.WindowState != System.Windows.WindowState.Normal)
                win.WindowState = System.Windows.WindowState.Normal;

            // Only the login window is forced to the front, restoring its previous Topmost value
            // afterwards.
            if (_window != null)
            {
                // 맨 앞으로 강제
                bool prev = _window.Topmost;
                _window.Topmost = true;
                _window.Activate();
                _window.Topmost = prev;
            }

            handled = true; // 처리했으니 더 이상 다른 곳에서 건드리지 않게
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // The handler is removed first so no message reaches a half-torn-down app; disposing
            // the icon also removes it from the tray.
            ComponentDispatcher.ThreadPreprocessMessage -= HandleMessage;

            _notifyIcon?.Dispose();
            _trayMenu?.Close();

            // _mutex is null after the elevation hand-off, so the mutex is not released or
            // disposed twice.
            if (_mutex != null)
            {
                if (_ownsMutex)
                    _mutex.ReleaseMutex();
                _mutex.Dispose();
            }

            base.OnExit(e);
        }
    }
}
