/*
 * Runs the xray.exe engine from the app's core folder, feeds it a configuration through standard
 * input and relays its output lines. TestConfigAsync runs a one-off test pass and gathers the
 * output. Start launches a long-running engine; its "started" log line or its exit completes
 * WaitForStartAsync. StopAsync first tries a graceful Ctrl+C by briefly attaching to the engine's
 * console, and kills the engine if it has not exited within 5 seconds. Every console-control
 * change goes through one static lock, because the ignore-Ctrl+C flag it toggles belongs to the
 * whole app process and new children inherit it.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace MelsaLix.Core.Xray
{
    public sealed class XrayProcess
    {
        /// <summary>
        /// The Win32 value for CTRL_C_EVENT, passed to GenerateConsoleCtrlEvent.
        /// </summary>
        private const uint CtrlCEvent = 0;

        /// <summary>
        /// No byte-order mark, so neither the config written to stdin nor the decoded output
        /// carries one.
        /// </summary>
        private static readonly UTF8Encoding Utf8NoBom = new UTF8Encoding(false);
        /// <summary>
        /// Serialises AttachConsole/FreeConsole and SetConsoleCtrlHandler, which change state
        /// shared by the whole process.
        /// </summary>
        private static readonly object ConsoleGate = new object();

        private readonly Process _process;
        private readonly Action<string> _onLine;
        /// <summary>
        /// Set to true by the engine's "started" line and to false by its exit; asynchronous
        /// continuations keep awaiters off the output-event thread.
        /// </summary>
        private readonly TaskCompletionSource<bool> _started = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool AttachConsole(uint processId);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool FreeConsole();

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetConsoleCtrlHandler(IntPtr handler, bool add);

        /// <summary>
        /// A process group of 0 sends the event to every process sharing the attached console.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GenerateConsoleCtrlEvent(uint ctrlEvent, uint processGroupId);

        private XrayProcess(Process process, Action<string> onLine)
        {
            _process = process;
            _onLine = onLine;
            // The exit watcher is hooked up here, before Start runs, so an early exit cannot be
            // missed.
            Exited = WatchExit(process);
        }

        public static string CoreDirectory { get; } = Path.Combine(Brand.AppDirectory, "core");

        public static string XrayPath => Path.Combine(CoreDirectory, "xray.exe");

        public static string WintunPath => Path.Combine(CoreDirectory, "wintun.dll");

        public Task Exited { get; }

        public int ProcessId => _process.Id;

        public static void EnsureCoreFiles()
        {
            if (!File.Exists(XrayPath))
                throw new CoreException("Не найдено ядро: " + XrayPath + ". Скачайте его скриптом scripts\\get-core.ps1.");
            if (!File.Exists(WintunPath))
                throw new CoreException("Не найден драйвер туннеля: " + WintunPath + ". Скачайте его скриптом scripts\\get-core.ps1.");
        }

        public static async Task<(bool Ok, string Output)> TestConfigAsync(string config, CancellationToken ct)
        {
            var output = new StringBuilder();
            using (var process = CreateProcess("run -test -c stdin:"))
            {
                var exited = WatchExit(process);
                // Both streams feed one builder under a lock, since their events fire on different
                // threads; null Data marks the end of a stream.
                DataReceivedEventHandler collect = (_, e) =>
                {
                    if (e.Data == null) return;
                    lock (output)
                    {
                        output.AppendLine(e.Data);
                    }
                };
                process.OutputDataReceived += collect;
                process.ErrorDataReceived += collect;
                process.Start();
                JobObject.Assign(process);
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                await WriteConfigAsync(process, config);

                // Cancelling ct ends the delay first, so the engine is killed and an
                // OperationCanceledException is thrown instead of the timeout CoreException.
                if (await Task.WhenAny(exited, Task.Delay(TimeSpan.FromSeconds(20), ct)) != exited)
                {
                    TryKill(process);
                    ct.ThrowIfCancellationRequested();
                    throw new CoreException("Проверка конфигурации ядром не завершилась за 20 секунд");
                }

                // exited completes after WaitForExit(), which also waits for redirected output to
                // reach its end, so the collected text is complete here.
                lock (output)
                {
                    return (process.ExitCode == 0, output.ToString());
                }
            }
        }

        public static XrayProcess Start(string config, Action<string> onLine)
        {
            var process = CreateProcess("run -c stdin:");
            var xray = new XrayProcess(process, onLine);
            process.OutputDataReceived += (_, e) => xray.OnLine(e.Data);
            process.ErrorDataReceived += (_, e) => xray.OnLine(e.Data);
            // An exit before the "started" line lets WaitForStartAsync return false at once.
            process.Exited += (_, _) => xray._started.TrySetResult(false);
            // Child processes inherit the "ignore Ctrl+C" flag. It is cleared and the engine started
            // under one hold of the gate, so a stop on another thread cannot set it in between and
            // leave the engine ignoring a later Ctrl+C.
            lock (ConsoleGate)
            {
                LetChildrenHearCtrlC();
                process.Start();
            }
            JobObject.Assign(process);
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            // Blocks the caller until the whole config is written and stdin is closed.
            WriteConfigAsync(process, config).GetAwaiter().GetResult();
            return xray;
        }

        /// <summary>
        /// If the timeout passes with neither a "started" line nor an exit, the result is true only
        /// while the engine is still running.
        /// </summary>
        public async Task<bool> WaitForStartAsync(TimeSpan timeout, CancellationToken ct)
        {
            var first = await Task.WhenAny(_started.Task, Task.Delay(timeout, ct));
            ct.ThrowIfCancellationRequested();
            if (first == _started.Task)
                return await _started.Task;
            return !_process.HasExited;
        }

        public async Task StopAsync()
        {
            // Run on the thread pool because StopWithCtrlC blocks for up to 5 seconds.
            if (!await Task.Run(() => StopWithCtrlC(_process, Exited)).ConfigureAwait(false))
            {
                if (!_process.HasExitedSafely())
                    ErrorLog.Write("Ядро не остановилось по Ctrl+C за 5 секунд — завершаем принудительно");
                TryKill(_process);
            }

            try
            {
                // Waits up to 5 more seconds for the exit task and ignores the timeout, so Dispose
                // always follows.
                await Compat.WithTimeout(Exited, TimeSpan.FromSeconds(5));
            }
            catch (TimeoutException)
            {
            }

            _process.Dispose();
        }

        public void Kill()
        {
            TryKill(_process);
            _process.Dispose();
        }

        private void OnLine(string line)
        {
            if (line == null) return;
            _onLine(line);
            // Both checks are ordinal and case-sensitive; a line needs "Xray" and " started"
            // anywhere in it.
            if (line.IndexOf(" started", StringComparison.Ordinal) >= 0 && line.IndexOf("Xray", StringComparison.Ordinal) >= 0)
                _started.TrySetResult(true);
        }

        private static async Task WriteConfigAsync(Process process, string config)
        {
            var bytes = Utf8NoBom.GetBytes(config);
            var stdin = process.StandardInput.BaseStream;
            await stdin.WriteAsync(bytes, 0, bytes.Length).ConfigureAwait(false);
            await stdin.FlushAsync().ConfigureAwait(false);
            // Closing stdin ends the config the engine reads from "stdin:".
            stdin.Close();
        }

        /// <summary>
        /// The Exited event can arrive before async output is drained; WaitForExit on a pool thread
        /// waits for it, and an InvalidOperationException still lets the task complete.
        /// </summary>
        private static Task WatchExit(Process process)
        {
            var exited = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            process.Exited += (_, _) =>
            {
                Task.Run(() =>
                {
                    try
                    {
                        process.WaitForExit();
                    }
                    catch (InvalidOperationException)
                    {
                    }
                    exited.TrySetResult(true);
                });
            };
            return exited.Task;
        }

        private static Process CreateProcess(string arguments)
        {
            var startInfo = new ProcessStartInfo(XrayPath, arguments)
            {
                WorkingDirectory = CoreDirectory,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Utf8NoBom,
                StandardErrorEncoding = Utf8NoBom,
            };
            // Points the engine at the core folder for its asset files.
            startInfo.EnvironmentVariables["XRAY_LOCATION_ASSET"] = CoreDirectory;
            // EnableRaisingEvents is required for the Exited event to fire.
            return new Process { StartInfo = startInfo, EnableRaisingEvents = true };
        }

        /// <summary>
        /// The app first ignores Ctrl+C itself, so the event sent to the shared console does not
        /// stop it, then attaches to the engine's console, sends the event and detaches. It returns
        /// false if attaching, sending or a 5-second wait fails, and restores the handler on every
        /// path.
        /// </summary>
        private static bool StopWithCtrlC(Process process, Task exited)
        {
            lock (ConsoleGate)
            {
                if (process.HasExitedSafely()) return true;
                SetConsoleCtrlHandler(IntPtr.Zero, true);
                try
                {
                    if (!AttachConsole((uint)process.Id)) return false;
                    bool sent;
                    try
                    {
                        sent = GenerateConsoleCtrlEvent(CtrlCEvent, 0);
                    }
                    finally
                    {
                        FreeConsole();
                    }
                    return sent && exited.Wait(TimeSpan.FromSeconds(5));
                }
                finally
                {
                    SetConsoleCtrlHandler(IntPtr.Zero, false);
                }
            }
        }

        private static void LetChildrenHearCtrlC()
        {
            // Monitor locks are reentrant, so this works while Start already holds the gate.
            lock (ConsoleGate)
            {
                SetConsoleCtrlHandler(IntPtr.Zero, false);
            }
        }

        private static void TryKill(Process process)
        {
            try
            {
                // Swallows the errors raised when the process has already exited, is being torn
                // down or has no process attached.
                if (!process.HasExited) process.Kill();
            }
            catch (Exception exception) when (exception is InvalidOperationException || exception is Win32Exception)
            {
            }
        }
    }

    internal static class ProcessExtensions
    {
        /// <summary>
        /// Treats a Process with no associated process as exited instead of letting HasExited
        /// throw.
        /// </summary>
        public static bool HasExitedSafely(this Process process)
        {
            try
            {
                return process.HasExited;
            }
            catch (InvalidOperationException)
            {
                return true;
            }
        }
    }
}
