using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using System.Windows.Input;
using MelsaLix.App.ViewModels;
using MelsaLix.Core;
using MelsaLix.Core.Updates;

namespace MelsaLix.App.Services;

/// <summary>
/// Self-update. Now and then asks the site for a signed release, downloads it into data\update
/// and, once the folder vouches for it, offers it; it installs by itself when nobody would notice
/// (see <see cref="IsQuiet"/>). Installing unpacks the archive over the program, setting aside
/// each file it replaces, and starts the new copy, which deletes what was set aside.
/// </summary>
[System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
public sealed class UpdateService : ObservableObject
{
    private static readonly TimeSpan FirstCheck = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan CheckInterval = TimeSpan.FromHours(6);
    private static readonly TimeSpan QuietCheck = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan PreviousExit = TimeSpan.FromSeconds(30);

    /// <summary>Appended to a program file the update replaces (a running file can be renamed, not overwritten).</summary>
    private const string SetAside = ".before-update";

    private readonly SiteClient? _site;
    private UpdateManifest? _ready;
    private bool _started;

    public UpdateService(SiteClient? site)
    {
        _site = site;
        InstallCommand = new AsyncRelayCommand(() => Install(true), () => IsReady);
    }

    /// <summary>The downloaded and verified update, waiting to be installed.</summary>
    public UpdateManifest? Ready
    {
        get => _ready;
        private set
        {
            if (!SetProperty(ref _ready, value)) return;
            OnPropertiesChanged(nameof(IsReady), nameof(VersionText), nameof(InstallText));
            CommandManager.InvalidateRequerySuggested();
        }
    }

    public bool IsReady => Ready is not null;

    public string VersionText => Ready is { } update
        ? $"MELSALIX {Brand.Version} · готово обновление {update.Version}"
        : $"MELSALIX {Brand.Version}";

    public string InstallText => Ready is { } update ? $"Обновить до {update.Version}" : "";

    /// <summary>The user's own request: <see cref="Install"/> with true.</summary>
    public ICommand InstallCommand { get; }

    /// <summary>Whether installing now would disturb nobody; the App sets it.</summary>
    public Func<bool> IsQuiet { get; set; } = () => false;

    /// <summary>Installs <see cref="Ready"/>; the argument says whether the user asked. The App sets it.</summary>
    public Func<bool, Task> Install { get; set; } = _ => Task.CompletedTask;

    public event Action<UpdateManifest>? BecameReady;

    /// <summary>Starts the checks: the first a minute after start, then every six hours until one is ready.</summary>
    public void Start()
    {
        if (_started || _site is null) return;
        _started = true;
        _ = RunAsync();
    }

    /// <summary>An install failed: the update is dropped and downloaded again at a later check.</summary>
    public void ReportFailure()
    {
        Discard();
        Ready = null;
    }

    private async Task RunAsync()
    {
        await Task.Delay(FirstCheck);
        var nextCheck = DateTimeOffset.MinValue;
        while (true)
        {
            if (Ready is null && DateTimeOffset.Now >= nextCheck)
            {
                nextCheck = DateTimeOffset.Now + CheckInterval;
                await CheckAsync();
            }
            if (Ready is not null && IsQuiet()) await Install(false);
            await Task.Delay(QuietCheck);
        }
    }

    private async Task CheckAsync()
    {
        var current = Version.Parse(Brand.Version);
        try
        {
            using var client = _site!.CreateUpdateClient();
            if (await client.CheckAsync(current) is not { } offer) return;
            var folder = Folder();
            await client.DownloadAsync(offer, folder.ArchivePath(offer.Manifest));
            folder.Save(offer.Manifest);
            if (folder.Ready(current, UpdateKeys.All) is not { } manifest) return;
            ErrorLog.Write($"Скачано обновление {manifest.Version}");
            Ready = manifest;
            BecameReady?.Invoke(manifest);
        }
        catch (Exception ex) when (ex is CoreException or IOException or UnauthorizedAccessException)
        {
            ErrorLog.Write("Не удалось проверить или скачать обновление: " + ex.Message, ex);
        }
    }

    /// <summary>Where updates wait: data\update.</summary>
    public static UpdateFolder Folder() => new(Path.Combine(Brand.DataDirectory, "update"));

    /// <summary>Drops the waiting update.</summary>
    public static void Discard() => Folder().Clear();

    /// <summary>Waits, at most 30 seconds, for the copy that installed the update to exit.</summary>
    public static void WaitForPrevious(int pid)
    {
        try
        {
            using var previous = Process.GetProcessById(pid);
            if (!previous.WaitForExit((int)PreviousExit.TotalMilliseconds))
                ErrorLog.Write($"Прежняя копия программы (процесс {pid}) не закрылась за {PreviousExit.TotalSeconds:0} с");
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or Win32Exception)
        {
            // Уже закрылась.
        }
    }

    /// <summary>
    /// Unpacks the update over the program and starts the new copy with <c>--after-update</c> and
    /// this process's id, plus <c>--tray</c> to stay hidden and <c>--reconnect</c> to raise the
    /// tunnel again. On failure the replaced files are put back, the error is logged and false
    /// returned.
    /// </summary>
    public static bool InstallAndRestart(UpdateManifest manifest, UpdateFolder folder, bool relaunchHidden, bool reconnect)
    {
        var root = Path.GetFullPath(Brand.AppDirectory);
        var replaced = new List<string>();
        try
        {
            using (var archive = ZipFile.OpenRead(folder.ArchivePath(manifest)))
            {
                foreach (var entry in archive.Entries)
                {
                    var target = Path.GetFullPath(Path.Combine(root, entry.FullName));
                    if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                        throw new UpdateException("В архиве обновления файл вне папки программы: " + entry.FullName, null);
                    if (entry.Name.Length == 0) continue;   // папка
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    if (File.Exists(target))
                    {
                        File.Delete(target + SetAside);
                        File.Move(target, target + SetAside);
                        replaced.Add(target);
                    }
                    entry.ExtractToFile(target);
                }
            }

            using var self = Process.GetCurrentProcess();
            var arguments = $"--after-update {self.Id}" + (relaunchHidden ? " --tray" : "") + (reconnect ? " --reconnect" : "");
            Process.Start(new ProcessStartInfo(self.MainModule!.FileName, arguments) { UseShellExecute = false, WorkingDirectory = root })?.Dispose();
            ErrorLog.Write($"Установлено обновление {manifest.Version}, программа перезапускается");
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException
                                       or UpdateException or Win32Exception or InvalidOperationException)
        {
            ErrorLog.Write($"Не удалось установить обновление {manifest.Version}", ex);
            foreach (var path in replaced)
            {
                try
                {
                    File.Delete(path);
                    File.Move(path + SetAside, path);
                }
                catch (Exception restore) when (restore is IOException or UnauthorizedAccessException)
                {
                    ErrorLog.Write("Не удалось вернуть файл программы после неудачного обновления: " + path, restore);
                }
            }
            return false;
        }
    }

    /// <summary>After an update: deletes the replaced files and the installed update.</summary>
    public static void CleanUpAfterUpdate()
    {
        DeleteSetAside();
        Folder().Clear();
        ErrorLog.Write($"Программа обновлена до {Brand.Version}");
    }

    /// <summary>On a plain start: deletes replaced files an earlier update could not delete.</summary>
    public static void CleanUpLeftovers() => DeleteSetAside();

    private static void DeleteSetAside()
    {
        try
        {
            foreach (var file in Directory.EnumerateFiles(Brand.AppDirectory, "*" + SetAside, SearchOption.AllDirectories))
            {
                try { File.Delete(file); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }   // ещё занят — в следующий раз
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ErrorLog.Write("Не удалось убрать файлы, оставшиеся от обновления", ex);
        }
    }

    /// <summary>A service for screenshots: with a version, an update of it waits; nothing is checked.</summary>
    internal static UpdateService CreateSample(string? version)
    {
        var sample = new UpdateService(null);
        if (version is not null)
            sample.Ready = UpdateManifest.Parse($"{{\"version\":\"{version}\",\"file\":\"MELSALIX-{version}.zip\"}}");
        return sample;
    }
}
