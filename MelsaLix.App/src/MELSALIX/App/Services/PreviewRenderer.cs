using System;
using System.IO;
using System.Linq;
using System.Runtime;
using System.Windows;
using System.Windows.Media.Imaging;
using MelsaLix.App.Controls;
using MelsaLix.App.ViewModels;

namespace MelsaLix.App.Services;

/// <summary>
/// Draws the main window or the tray menu into a PNG from sample data, off screen, without reading any state
/// from disk, and measures what the window costs to run.
/// </summary>
public static class PreviewRenderer
{
    /// <summary>
    /// MotionBudget.Forced is static and is not reset here, so the level chosen stays in force for
    /// the rest of the process.
    /// </summary>
    public static void Render(string outputPath, string scenario, MotionLevel? level = null)
    {
        // A fixed level makes the picture reproducible: without one, the planet is drawn at whatever frame it lands
        // on, so it is set to a known frame below.
        MotionBudget.Forced = level;
        // "tray" scenarios draw the tray menu: off, on, in an update, with a problem, signed out.
        if(scenario.StartsWith("tray", StringComparison.Ordinal))
        {
            RenderTrayMenu(outputPath, scenario);
            return;
        }

        object page = SamplePage(scenario);
        // Placed at -32000 and not activated, so the window is laid out and drawn without showing
        // on screen or taking focus.
        var window = new MainWindow
        {
            DataContext = ShellViewModel.CreateSample(page),
            Topmost = false, ShowInTaskbar = false, ShowActivated = false,
            WindowStartupLocation = WindowStartupLocation.Manual, Left = -32000, Top = -32000
        };
        window.Show();
        // Pumps the dispatcher so layout, bindings and the first animation frames run before
        // anything is captured.
        Wait(TimeSpan.FromSeconds(1.6));

        if(level is null)
            foreach(PlanetView planet in Descendants<PlanetView>((FrameworkElement)window.Content))
                planet.ShowFrame(PlanetRenderer.StillTime);

        Wait(TimeSpan.FromSeconds(0.1));
        // Twice the size at 192 dpi gives a 2x image; a 400×300 window becomes 800×600 pixels. The
        // int casts drop fractional sizes.
        var bitmap = new RenderTargetBitmap(
            (int)window.ActualWidth * 2, (int)window.ActualHeight * 2, 192, 192, System.Windows.Media.PixelFormats.Pbgra32);
        bitmap.Render(window);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using(FileStream stream = File.Create(outputPath))
            encoder.Save(stream);
        // Only hidden, not closed.
        window.Hide();
    }

    /// <summary>How much of one core the window costs on this machine, written to a report file.</summary>
    public static async System.Threading.Tasks.Task MeasureCpuAsync(double seconds, string reportPath, string scenario, MotionLevel? level)
    {
        MotionBudget.Forced = level;
        object page = SamplePage(scenario);
        var window = new MainWindow
        {
            DataContext = ShellViewModel.CreateSample(page), ShowInTaskbar = false, ShowActivated = false,
            WindowStartupLocation = WindowStartupLocation.Manual, Left = -32000, Top = -32000
        };
        window.Show();
        await System.Threading.Tasks.Task.Delay(5000);          // Let the page and the planet settle.

        // Collected first, so the memory figures are not left to chance.
        GC.Collect();
        // A fixed seed gives every run the same traffic, so reports can be compared.
        var random = new Random(1);
        var load = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        // Down speeds run 125 000 to 7 375 000 and up speeds 125 000 to 375 000, in steps of 125
        // 000. On any page that is not a MainViewModel this does nothing.
        load.Tick += (_, _) => (page as MainViewModel)?.Speed.Push(random.Next(1, 60) * 125_000, random.Next(1, 4) * 125_000);
        if(scenario == "home-connected")
            load.Start();                                       // Feeds the speed graph once a second, as while connected.

        PlanetView? planet = Descendants<PlanetView>((FrameworkElement)window.Content).FirstOrDefault();

        // CPU time of the whole process, over all logical processors.
        var self = System.Diagnostics.Process.GetCurrentProcess();
        // Process caches its figures; without Refresh the CPU time read here could be stale.
        self.Refresh();
        TimeSpan cpuBefore = self.TotalProcessorTime;
        long framesBefore = planet?.FramesDrawn ?? 0;
        var clock = System.Diagnostics.Stopwatch.StartNew();

        await System.Threading.Tasks.Task.Delay(TimeSpan.FromSeconds(seconds));
        load.Stop();

        self.Refresh();
        // CPU time over all cores, so the percentage can pass 100: 1.5 s of CPU in 30 s reads as
        // 5.0%.
        double cpu = (self.TotalProcessorTime - cpuBefore).TotalSeconds;
        double elapsed = clock.Elapsed.TotalSeconds;
        string animation = planet is null ? "" :
            $", planet {planet.Level}" + (level is null ? $" (measured {MotionBudget.MeasuredFrame:0.00} ms a frame)" : " (fixed)") +
            $", {(planet.FramesDrawn - framesBefore) / elapsed:0} frames/s";
        // Memory is crude on purpose: private bytes are what the program took, the working set counts shared pages too.
        File.WriteAllText(reportPath,
            $"{scenario}: {cpu / elapsed * 100:0.0}% of one core ({cpu:0.00} s CPU in {elapsed:0.0} s), " +
            $"memory {self.WorkingSet64 / 1048576d:0} MB (private {self.PrivateMemorySize64 / 1048576d:0} MB), " +
            $"{Environment.ProcessorCount} logical cores" + animation);
        window.Hide();
    }

    /// <summary>
    /// Blocks the caller while still pumping messages in a nested frame. Background priority lets
    /// layout and rendering run before the tick ends the frame.
    /// </summary>
    private static void Wait(TimeSpan time)
    {
        var frame = new System.Windows.Threading.DispatcherFrame();
        var timer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background) { Interval = time };
        timer.Tick += (_, _) => { timer.Stop(); frame.Continue = false; };
        timer.Start();
        System.Windows.Threading.Dispatcher.PushFrame(frame);
    }

    /// <summary>Draws the planet at several moments into PNGs and notes what each frame cost.</summary>
    /// <param name="args">Frame times, comma separated, then box, scale and the gaze offsets.</param>
    public static void RenderPlanet(string outputDir, string[] args)
    {
        static string Text(double at) => at.ToString(System.Globalization.CultureInfo.InvariantCulture);

        // Each value is parsed with the invariant culture, so "7.2" reads the same on every
        // locale. Text that is not a number throws.
        double[] frameTimes = (args.ElementAtOrDefault(0) ?? "7.2").Split(',')
            .Select(x => double.Parse(x, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
        double box = double.Parse(args.ElementAtOrDefault(1) ?? "190", System.Globalization.CultureInfo.InvariantCulture);
        double scale = double.Parse(args.ElementAtOrDefault(2) ?? "2", System.Globalization.CultureInfo.InvariantCulture);
        double gazeX = double.Parse(args.ElementAtOrDefault(3) ?? "0", System.Globalization.CultureInfo.InvariantCulture);
        double gazeY = double.Parse(args.ElementAtOrDefault(4) ?? "0", System.Globalization.CultureInfo.InvariantCulture);
        // The gaze part is added only when an offset is set; 0.5 and 0 give "_m0.5x0".
        string gaze = gazeX != 0 || gazeY != 0 ? "_m" + Text(gazeX) + "x" + Text(gazeY) : "";
        Directory.CreateDirectory(outputDir);
        var times = new System.Collections.Generic.List<string>();
        foreach(double time in frameTimes)
        {
            // A fresh renderer per frame, so each time includes the cost of a first draw.
            var planet = new PlanetRenderer(box, scale);
            var clock = System.Diagnostics.Stopwatch.StartNew();
            planet.Render(time, 100, gazeX, gazeY);
            double ms = clock.Elapsed.TotalMilliseconds;
            int side = planet.PixelSize;
            // Four bytes a pixel, matching the side * 4 stride below.
            var pixels = new byte[side * side * 4];
            planet.CopyTo(pixels);
            var source = BitmapSource.Create(side, side, 96, 96, System.Windows.Media.PixelFormats.Pbgra32, null, pixels, side * 4);
            var encoder = new PngBitmapEncoder();
            // Pbgra32 holds premultiplied alpha; it is converted to straight Bgra32 before
            // encoding.
            encoder.Frames.Add(BitmapFrame.Create(new System.Windows.Media.Imaging.FormatConvertedBitmap(
                source, System.Windows.Media.PixelFormats.Bgra32, null, 0)));
            // With the defaults this is "b190_s2_t7.2.png".
            string file = "b" + Text(box) + "_s" + Text(scale) + gaze + "_t" + Text(time) + ".png";
            using(FileStream stream = File.Create(Path.Combine(outputDir, file)))
                encoder.Save(stream);
            times.Add($"{file}  {ms:0.00} ms");
        }

        // One more planet, drawn frame after frame, to know what one frame costs once the code is warm.
        var steady = new PlanetRenderer(box, scale);
        var watch = System.Diagnostics.Stopwatch.StartNew();
        // 300 steps of 1/60 s, five seconds of animation, with the time moving from 3 to about
        // 7.98.
        for(int tick = 0; tick < 300; tick++)
            steady.Render(3 + tick / 60.0, 1 / 60.0, gazeX, gazeY);
        times.Add($"steady: {watch.Elapsed.TotalMilliseconds / 300:0.00} ms per frame ({steady.PixelSize}px)");
        File.WriteAllLines(Path.Combine(outputDir, "render-times.txt"), times);
    }

    /// <summary>Draws the tray menu over the sample page that the scenario calls for.</summary>
    private static void RenderTrayMenu(string outputPath, string scenario)
    {
        // Each tray scenario draws over the page it would sit on; anything unlisted uses the plain
        // main page.
        string page = scenario switch
        {
            "tray-on" or "tray-update" => "home-connected",
            "tray-error" => "home-error",
            "tray-login" => "login",
            _ => "home",
        };
        ShellViewModel shell = ShellViewModel.CreateSample(SamplePage(page));
        // Only "tray-update" passes a version to the sample update service.
        UpdateService updates = UpdateService.CreateSample(scenario == "tray-update" ? "0.2.0" : null);
        // The menu's actions are no-ops: nothing is clicked while capturing.
        var viewModel = new TrayMenuViewModel(shell, () => { }, () => System.Threading.Tasks.Task.CompletedTask, updates);
        var menu = new MelsaLix.App.Views.TrayMenuView { DataContext = viewModel };
        var window = new Window
        {
            Content = menu, SizeToContent = SizeToContent.WidthAndHeight, WindowStyle = WindowStyle.None,
            AllowsTransparency = true, Background = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(43, 47, 54)), ShowInTaskbar = false, ShowActivated = false,
            WindowStartupLocation = WindowStartupLocation.Manual, Left = -32000, Top = -32000
        };
        window.Show();
        Wait(TimeSpan.FromSeconds(0.4));
        var bitmap = new RenderTargetBitmap((int)window.ActualWidth * 2, (int)window.ActualHeight * 2, 192, 192,
            System.Windows.Media.PixelFormats.Pbgra32);
        bitmap.Render(window);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using(FileStream stream = File.Create(outputPath))
            encoder.Save(stream);
        // Closed here, unlike Render, which only hides its window.
        window.Close();
    }

    /// <summary>The page for a screenshot, not from the server: "login*", "pick", "pick-full", "pick-removed", or the main page.</summary>
    internal static object SamplePage(string scenario)
    {
        // Tested first, so every "login" scenario goes to the login page whatever follows the
        // prefix.
        if(scenario.StartsWith("login", StringComparison.Ordinal))
            return LoginViewModel.CreateSample(scenario);
        if(scenario is "pick" or "pick-full" or "pick-removed")
        {
            AppState state = SampleState(scenario);
            // Only "pick-removed" names "a1" with the Lost reason; the other pick pages have no
            // prior choice.
            return PickSubscriptionViewModel.CreateSample(state.Account.Snapshot,
                scenario == "pick-removed" ? "a1" : null,
                scenario == "pick-removed" ? Core.Account.ChoiceReason.OutOfSlots : Core.Account.ChoiceReason.None);
        }

        return MainViewModel.CreateSample(scenario, SampleState(scenario));
    }

    /// <summary>A whole state, as the shell would hold it after loading the last one. Without a network and without a server.</summary>
    internal static AppState SampleState(string scenario)
    {
        string DevicesPage(int id) => $"https://example.com/account/subscriptions/{id}/devices";
        var state = new AppState
        {
            Account = new AccountState { Login = "ivan", Token = "preview", Snapshot = new Core.Account.AccountSnapshot
            {
                Account = new Core.Account.AccountProfile { Id = 7, Login = "ivan", Telegram = "@ivan_petrov" },
                Links = new Core.Account.AccountLinks
                {
                    Account = "https://example.com/account",
                    Buy = "https://example.com/account/buy",
                    Support = "https://t.me/example_support",
                },
            } },
        };
        // Account only: no subscriptions, no chosen one and no servers.
        if(scenario == "home-nosub")
            return state;

        bool expired = scenario == "home-expired";
        bool choosing = scenario.StartsWith("pick", StringComparison.Ordinal);

        // One of the subscriptions is chosen for this device, except on the pick pages, which ask for it.
        state.Account.SubscriptionId = choosing ? null : "a1";
        state.Account.DeviceConfirmed = !choosing;
        Core.Account.AccountSnapshot snapshot = state.Account.Snapshot;
        var list = new System.Collections.Generic.List<Core.Account.AccountSubscription>
        {
            // The chosen one always leads.
            (expired
                ? new Core.Account.AccountSubscription
                {
                    Id = "a1", Name = "Телефон", Url = "https://sub.example.com/a1",
                    ExpiresAtUtc = DateTimeOffset.Now.AddDays(-2), Expired = true, Active = true,
                    DeviceLimit = 3, DevicesUrl = DevicesPage(12),
                }
                : new Core.Account.AccountSubscription
                {
                    Id = "a1", Name = "Телефон", Url = "https://sub.example.com/a1",
                    ExpiresAtUtc = DateTimeOffset.Now.AddDays(23), DaysLeft = 23, Active = true, DeviceLimit = 3,
                    Devices = scenario == "pick-full" ? Devices(3) : Devices(2, !choosing),
                    DevicesUrl = DevicesPage(12),
                }),
            new Core.Account.AccountSubscription
                {
                    Id = "b2", Name = "Ноутбук", Url = "https://sub.example.com/b2",
                    ExpiresAtUtc = DateTimeOffset.Now.AddDays(4), DaysLeft = 4, Active = true, DeviceLimit = 1,
                    Devices = expired ? null : Devices(1), DevicesUrl = DevicesPage(15),
                },
            new Core.Account.AccountSubscription
                {
                    Id = "d4", Name = "Семья", Url = "https://sub.example.com/d4",
                    ExpiresAtUtc = DateTimeOffset.Now.AddDays(140), DaysLeft = 140, Active = true, DeviceLimit = 0,
                    Devices = expired ? null : Devices(4), DevicesUrl = DevicesPage(9),
                },
            new Core.Account.AccountSubscription { Id = "c3", Name = "Промокод VLG20", Url = "https://sub.example.com/c3",
                ExpiresAtUtc = DateTimeOffset.Now.AddDays(-12), Expired = true, Active = true, DeviceLimit = 0, DevicesUrl = DevicesPage(3) },
        };
        // The same list object, so the RemoveAll calls below act on it.
        snapshot.Subscriptions = list;
        if(scenario == "pick-full")
            // Every usable subscription is full: there is no room left for this device.
            state.Account.Snapshot.Subscriptions.RemoveAll(sub => sub.Id == "d4");
        if(expired)
            // Nothing usable is left.
            state.Account.Snapshot.Subscriptions.RemoveAll(sub => sub.IsUsable);

        // The description rides inside the link: parsed servers take it from there.
        static string Described(string link, string description) =>
            link + "?serverDescription=" + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(description));

        string[] links =
        {
            Described("vless://11111111-1111-1111-1111-111111111111@de.example.com:443?type=tcp&security=reality&pbk=" +
                      "SamplePublicKeyOnlyForPreview000000000000000&sid=6ba85179e30d4fc2&sni=www.microsoft.com&fp=chrome&flow=xtls-rprx-vision#🇩🇪 Германия", "Wi-Fi"),
            Described("vless://11111111-1111-1111-1111-111111111111@nl.example.com:443?type=tcp&security=reality&pbk=" +
                      "SamplePublicKeyOnlyForPreview000000000000000&sid=6ba85179e30d4fc2&sni=www.microsoft.com&fp=chrome&flow=xtls-rprx-vision#🇳🇱 Нидерланды", "Быстрый · Wi-Fi"),
            Described("vless://11111111-1111-1111-1111-111111111111@fi.example.com:443?type=xhttp&security=reality&pbk=" +
                      "SamplePublicKeyOnlyForPreview000000000000000&sid=ab&sni=dl.google.com&fp=chrome&path=%2Fxh#🇫🇮 Финляндия ⚡", "Быстрый · Wi-Fi"),
            Described("trojan://secret@us.example.com:443?sni=us.example.com#🇺🇸 США", "📺 YouTube без рекламы"),
            Described("hysteria2://secret@tr.example.com:443?sni=tr.example.com#🇹🇷 Турция", "LTE / 4G"),
            Described("ss://MjAyMi1ibGFrZTMtYWVzLTEyOC1nY206c2VjcmV0@kz.example.com:8388#🇰🇿 Казахстан", "LTE / 4G"),
            // Left without a description.
            "vless://11111111-1111-1111-1111-111111111111@se.example.com:443?type=tcp&security=reality&pbk=" +
            "SamplePublicKeyOnlyForPreview000000000000000&sid=6ba85179e30d4fc2&sni=www.microsoft.com&fp=chrome&flow=xtls-rprx-vision#🇸🇪 Швеция",
        };
        // Parsed in the order of the links, which the Insert positions below depend on.
        System.Collections.Generic.List<Core.Models.ServerProfile> servers = links.Select(Core.Links.ShareLinkParser.Parse).ToList();

        // Group headers and auto-choice entries, borrowing a parsed server's outbounds.
        Core.Models.ServerProfile Entry(string id, string name, int auto, string description) => new()
        {
            Id = id, Name = name, Protocol = "vless", OutboundsJson = servers[1].OutboundsJson,
            AutoServers = auto, Description = description,
        };
        servers.Insert(0, Entry("swifi", "━━━━ 🏠 Wi-Fi ━━━━━", 8, "Домашний интернет ↓"));
        servers.Insert(1, Entry("sauto", "🇪🇺 🔄 | Авто-выбор", 8, "Лучший сервер для Wi-Fi"));
        // After the first two inserts, index 6 falls just before the Turkey server, so the LTE
        // group holds Turkey and Kazakhstan, and Sweden, with no description, ends the list.
        servers.Insert(6, Entry("slte", "━━━━ 📶 LTE / 4G ━━━━━", 3, "Мобильный · обход БС ↓"));
        servers.Insert(7, Entry("sauto2", "🇳🇱 🔄 | Авто-выбор", 3, "Лучший сервер для LTE"));
        state.Subscription = new SubscriptionState
        {
            SubscriptionId = "a1", Url = "https://sub.example.com/a1", UpdatedAt = DateTimeOffset.Now.AddMinutes(-5),
            Format = SubscriptionState.CurrentFormat, Servers = servers,
            Info = new Core.Models.SubscriptionInfo { Title = "MELSALIX", ExpiresAt = DateTimeOffset.Now.AddDays(23), SupportUrl = "https://t.me/example_support" },
        };

        return state;
    }

    /// <summary>Every element of the given type below the root, depth first.</summary>
    private static System.Collections.Generic.IEnumerable<T> Descendants<T>(DependencyObject root) where T : DependencyObject
    {
        // Depth first: each child is yielded before its own descendants.
        for(int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(root); i++)
        {
            DependencyObject child = System.Windows.Media.VisualTreeHelper.GetChild(root, i);
            if(child is T typed)
                yield return typed;
            foreach(T deeper in Descendants<T>(child))
                yield return deeper;
        }
    }

    internal static Core.Account.AccountDevices Devices(int used, bool here = false) => new() { Used = used, ThisDevice = here };
}
