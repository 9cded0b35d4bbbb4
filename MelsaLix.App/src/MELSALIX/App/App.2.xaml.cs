/*
 * Starts the WPF application in one of two ways. Tool switches render images or measure CPU and
 * then exit. A normal launch sets up crash logging and keeps only one instance running. Before any
 * window appears, it installs an update that is already downloaded. It then builds one
 * ShellViewModel and wires the main window, tray icon and UpdateService around it, sharing the
 * "window shown" and "tunnel on" state through delegates. InstallUpdateAsync is the only route by
 * which the update service installs at runtime, and OnExit releases the tray icon and the instance
 * lock.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using MelsaLix.App.Controls;
using MelsaLix.App.Services;
using MelsaLix.App.ViewModels;
using System.Threading.Tasks;
using MelsaLix.Core;
using MelsaLix.Core.Security;
using MelsaLix.Core.Subscriptions;
using MelsaLix.Core.Updates;

namespace MelsaLix.App;

public partial class App : Application
{
	private SingleInstance? _instance;
	private TrayIcon? _tray;
	private bool _installing;

	protected override async void OnStartup(StartupEventArgs e)
	{
		base.OnStartup(e);
		// In each render mode, any exception is written to an error file next to the output and
		// the process exits with code 1. Normal startup below is never reached in these modes.
		if (e.Args is ["--render-planet", var directory, ..])
		{
			try { PreviewRenderer.RenderPlanet(directory, e.Args.Skip(2).ToArray()); Shutdown(); }
			catch (Exception error) { File.WriteAllText(Path.Combine(directory, "error.txt"), error.ToString()); Shutdown(1); }
			return;
		}
		if (e.Args is ["--render-icons", var icons, ..])
		{
			try { AppIcons.RenderAll(icons); Shutdown(); }
			catch (Exception error) { File.WriteAllText(Path.Combine(icons, "error.txt"), error.ToString()); Shutdown(1); }
			return;
		}
		if (e.Args is ["--render-preview", var outputPath, ..])
		{
			try
			{
				// The third argument picks the screen and defaults to "login". The fourth is
				// matched case-insensitively against MotionLevel names by Level, giving null when
				// it is missing or unknown.
				PreviewRenderer.Render(outputPath, e.Args.Length > 2 ? e.Args[2] : "login", Level(e.Args, 3));
				Shutdown();
			}
			catch (Exception error) { File.WriteAllText(outputPath + ".error.txt", error.ToString()); Shutdown(1); }
			return;
		}
		if (e.Args is ["--measure-cpu", var idleRaw, var path, ..])
		{
			// The idle value is parsed with the invariant culture, so a value such as "0.5" reads
			// the same under any system locale.
			await PreviewRenderer.MeasureCpuAsync(double.Parse(idleRaw, CultureInfo.InvariantCulture), path,
				e.Args.Length > 3 ? e.Args[3] : "login", Level(e.Args, 4));
			Shutdown(); return;
		}

		// These handlers are hooked only for a normal run. Dispatcher exceptions are shown and
		// marked handled. Domain-level exceptions are only logged. Unobserved task exceptions are
		// logged and marked observed.
		DispatcherUnhandledException += OnUnhandledException;
		AppDomain.CurrentDomain.UnhandledException += (_, args) =>
			ErrorLog.Write("Необработанная ошибка, программа закрывается", args.ExceptionObject as Exception);
		TaskScheduler.UnobservedTaskException += (_, args) =>
		{ ErrorLog.Write("Необработанная ошибка в фоновой задаче", args.Exception); args.SetObserved(); };

		var launch = Launch.Parse(e.Args);
		// When relaunched with --after-update, the new process first waits on the previous process
		// id before going on.
		if (launch.PreviousPid is { } previous)
			UpdateService.WaitForPrevious(previous);

		_instance = new SingleInstance();
		// A later launch only sends "activate" to the running instance, which brings its window to
		// the front through the Listen callback below, and then quits.
		if (!_instance.IsFirst)
		{
			SingleInstance.SendToFirst("activate");
			Shutdown();
			return;
		}
		// This runs only on a plain launch. If an update is ready for the current version, it is
		// installed before any UI appears. The instance lock is released first so that the
		// relaunched process is not turned away as a second instance.
		if (launch.PreviousPid is null && UpdateService.Folder().Ready(Version.Parse(Brand.Version), UpdateKeys.All) is { } waiting)
		{
			_instance.Dispose();
			_instance = null;
			if (UpdateService.InstallAndRestart(waiting, UpdateService.Folder(), relaunchHidden: false, reconnect: false))
			{
				Shutdown();
				return;
			}
			// If the install fails, the pending update is discarded, the lock is taken again, and
			// startup goes on with the current version.
			UpdateService.Discard();
			_instance = new SingleInstance();
		}

		if (launch.PreviousPid is not null) UpdateService.CleanUpAfterUpdate();
		else UpdateService.CleanUpLeftovers();

		// The device identity is kept in the data directory. Its MachineSecret also keys the vault
		// that holds the saved state.
		var identity = ClientIdentity.ForThisMachine(Path.Combine(Brand.DataDirectory, "device-id"));
		// One or more --site arguments replace the built-in site hosts.
		var client = new SiteClient(identity, LocalSite(e.Args) ?? Brand.SiteHosts);
		var updates = new UpdateService(client);
		var shell = new ShellViewModel(new StateStore(new MachineVault(identity.MachineSecret)), client) { Updates = updates, ConnectAfterStart = launch.Reconnect };
		var window = new MainWindow { DataContext = shell };
		MainWindow = window;
		// The window closes only on exit (otherwise it hides to the tray); with explicit shutdown the process ends here.
		window.Closed += (_, _) => Shutdown();
		// The window counts as shown only when it is visible and not minimized. The tray, the
		// update quietness check and the notifications all use this same delegate.
		shell.IsWindowShown = () => window.IsVisible && window.WindowState != WindowState.Minimized;

		var tray = new TrayIcon(new TrayMenuViewModel(shell, window.BringToFront, window.ExitAsync, updates), shell.IsWindowShown);
		_tray = tray;
		// The update service sees the app as quiet only while the window is not shown and the
		// tunnel is off.
		updates.IsQuiet = () => !shell.IsWindowShown() && !shell.IsTunnelOn;
		updates.Install = userAsked => InstallUpdateAsync(shell, updates, window, tray, shell.IsWindowShown, userAsked);
		updates.BecameReady += manifest =>
		{ if (!shell.IsWindowShown() && shell.IsTunnelOn) tray.Notify("Готово обновление MELSALIX " + manifest.Version, "Установится при следующем запуске. Сейчас — правой кнопкой по значку → «Обновить»."); };
		window.HiddenToTray += (_, _) =>
		{ if (shell.TakeTrayHint()) tray.Notify("MELSALIX работает в фоне", "Окно откроется по щелчку на значке в области уведомлений. Выйти — правой кнопкой по значку → «Выйти»."); };
		SessionEnding += (_, _) => { window.ExitNow(); shell.StopTunnelNow(); tray.Dispose(); };

		// Launch.Parse sets the Tray flag only together with --after-update, so only an update
		// relaunch can start hidden in the tray.
		if (!launch.Tray) window.Show();
		// Activation requests from later launches are marshalled onto the UI dispatcher before the
		// window is touched.
		_instance.Listen(_ => Dispatcher.InvokeAsync(window.BringToFront));

		// Update checks start before the shell's initialisation is awaited.
		updates.Start();
		await shell.InitializeAsync();
	}

	/// <summary>
	/// The _installing flag and a ready manifest stop a second concurrent install. The method
	/// records whether the window was hidden and whether the tunnel had to stop, so the relaunch
	/// can start hidden and reconnect. On success it releases the lock and exits through the
	/// window. On failure it resets the flag, resumes the tunnel and tells the user only if they
	/// asked while the window was hidden.
	/// </summary>
	private async Task InstallUpdateAsync(
		ShellViewModel shell, UpdateService updates, MainWindow window, TrayIcon tray, Func<bool> windowShown, bool userAsked)
	{
		if (_installing || updates.Ready is not { } manifest) return;
		_installing = true;
		var hidden = !windowShown();
		var tunnelStopped = await shell.StopTunnelForUpdateAsync();

		if (UpdateService.InstallAndRestart(manifest, UpdateService.Folder(), hidden, tunnelStopped))
		{
			_instance?.Dispose();
			_instance = null;
			await window.ExitAsync();
			return;
		}

		_installing = false;
		updates.ReportFailure();
		if (tunnelStopped) await shell.ResumeTunnelAsync();
		if (userAsked && hidden)
			tray.Notify("Обновление не установилось", "Подробности — в MELSALIX.log рядом с программой. Попробуем ещё раз позже.");
	}

	protected override void OnExit(ExitEventArgs e)
	{
		_tray?.Dispose();
		_instance?.Dispose();
		base.OnExit(e);
	}

	/// <summary>The sites given as <c>--site &lt;url&gt;</c> (each may repeat), in order; null when none.</summary>
	private static IReadOnlyList<Uri>? LocalSite(string[] args)
		=> args.Select((arg, i) => arg == "--site" && i + 1 < args.Length ? SiteClient.ParseSite(args[i + 1]) : null)
			.OfType<Uri>().ToList() is { Count: > 0 } sites ? sites : null;

	/// <summary>
	/// For example, with args ["--render-preview", "out.png", "home"] and index 3, the index is
	/// past the end, so the result is null.
	/// </summary>
	private static MotionLevel? Level(string[] args, int index)
		=> index < args.Length && Enum.TryParse<MotionLevel>(args[index], true, out var level) ? level : null;

	/// <summary>
	/// Marking the exception handled keeps the app running after the error has been shown.
	/// </summary>
	private static void OnUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
	{
		ErrorReporter.Show(e.Exception);
		e.Handled = true;
	}

	/// <summary>
	/// For example, "--after-update 1234 --tray" gives PreviousPid 1234 and Tray true. Without a
	/// valid pid after --after-update, Tray and Reconnect are both false even when their switches
	/// are present.
	/// </summary>
	private sealed record Launch(int? PreviousPid, bool Tray, bool Reconnect)
	{
		public static Launch Parse(string[] args)
		{
			var index = Array.IndexOf(args, "--after-update");
			var pid = index >= 0 && index + 1 < args.Length && int.TryParse(args[index + 1], out var value) ? (int?)value : null;
			return new(pid, pid is not null && args.Contains("--tray"), pid is not null && args.Contains("--reconnect"));
		}
	}
}
