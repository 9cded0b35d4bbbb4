using System.Diagnostics;
using MelsaLix.Core.Links;
using MelsaLix.Core.Models;
using MelsaLix.Core.Xray;

namespace MelsaLix.Core.Engine;

/// <summary>
/// Жизненный цикл VPN-сессии: конфиг готов → ядро запущено → туннель поднят.
/// Одна сессия одновременно, переходы сериализуются.
/// </summary>
public sealed class CoreHost : IDisposable
{
    /// <summary>
    /// Serializes ConnectAsync and DisconnectAsync. A second call waits for the current transition
    /// to finish, so stop and start never interleave.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// This is volatile so that Status, read from other threads, sees the last value SetStatus
    /// wrote.
    /// </summary>
    private volatile CoreStatus _status = CoreStatus.Disconnected;
    private XrayProcess? _xray;

    public LogBuffer Log { get; } = new(500);

    public CoreStatus Status => _status;

    public event Action<CoreStatus>? StatusChanged;

    public async Task ConnectAsync(ServerProfile server, CoreOptions options, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try
        {
            SetStatus(new CoreStatus(ConnectionState.Connecting, server.Id, server.Name, DateTimeOffset.Now));
            options.Validate();
            XrayProcess.EnsureCoreFiles();

            // Страховка: битый outbound не роняет ядро
            var outbounds = OutboundSanitizer.Sanitize(server.OutboundsJson);
            var routing = RoutingSanitizer.Sanitize(server.RoutingJson, outbounds);

            var unresolved = await ServerAddressResolver.ResolveAsync(outbounds, Log.Add, ct);

            // Пока работало прежнее ядро, часть имён могла не разрешиться — после его остановки пробуем ещё раз
            if (await StopCoreAsync() && unresolved.Count > 0)
            {
                await ServerAddressResolver.ResolveAsync(outbounds, Log.Add, ct);
            }

            Log.Add(server.AutoServers > 0
                ? $"Подключение к «{server.Name}»: автовыбор из {server.AutoServers} серверов…"
                : $"Подключение к «{server.Name}» ({server.Protocol})…");

            PrepareAdapter(options);

            // Records the log position before the first start. AdapterStuck and the error report
            // then look only at lines from this attempt.
            var attempt = Log.Written;
            var started = await StartAsync(outbounds, routing, options, ct);
            // There is only one retry, and only for a stuck adapter. Any other startup failure
            // goes straight to the CoreException below.
            if (!started && AdapterStuck(attempt))
            {
                // Windows иногда держит адаптер, оставшийся от прошлого запуска: процесс завершился,
                // а адаптер остался, и ядро не может создать новый с тем же именем
                // («Failed to setup adapter», 0xC0000035). Поэтому берём следующее имя адаптера
                var stuck = options.AdapterName;
                // This changes the caller's options, so TakeOverAsync and later users of
                // AdapterName see the new name.
                options.AdapterName = CoreOptions.NextAdapterName(stuck);
                ErrorLog.Write($"Адаптер «{stuck}» застрял в Windows (остался от прошлого запуска) " +
                               $"— подключаемся через «{options.AdapterName}»", null, Log.Since(attempt));
                Log.Add($"Адаптер «{stuck}» не создаётся, пробуем «{options.AdapterName}»…");
                started = await StartAsync(outbounds, routing, options, ct);
            }

            if (!started)
            {
                throw new CoreException("Ядро остановилось при запуске: " + Log.LastError());
            }

            // Taken into a local because StopCoreAsync or the watcher can set _xray to null at any
            // moment.
            var xray = _xray;
            await TakeOverAsync(xray, options, ct);

            SetStatus(new CoreStatus(ConnectionState.Connected, server.Id, server.Name, DateTimeOffset.Now));
            // The watcher is not awaited. It reports a failure only if _xray still holds this
            // process, so a deliberate stop never ends in Failed.
            _ = WatchAsync(xray, server);
        }
        catch (Exception ex)
        {
            // Every failure, including cancellation, stops a core that may be half started, so no
            // process is left behind.
            await StopCoreAsync();
            var message = ex is OperationCanceledException
                ? "Подключение отменено"
                : ex is CoreException ? ex.Message : "Не удалось подключиться: " + ex.Message;
            Log.Add(message);
            if (ex is not OperationCanceledException)
            {
                ErrorLog.Write($"Не удалось подключиться к «{server.Name}» ({server.Protocol}): {message}",
                               ex, Log.Snapshot(40));
            }
            SetStatus(new CoreStatus(ConnectionState.Failed, server.Id, server.Name, DateTimeOffset.Now, message));
            // CoreException and cancellation propagate unchanged. Anything else is wrapped, so
            // callers only see those two kinds.
            if (ex is CoreException or OperationCanceledException)
            {
                throw;
            }
            throw new CoreException(message, ex);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Поднимает ядро и дожидается туннеля; true — поднялся, false — встал (лог скажет почему).
    /// Конфиг проверяется до запуска.
    /// </summary>
    private async Task<bool> StartAsync(System.Text.Json.Nodes.JsonArray outbounds,
        System.Text.Json.Nodes.JsonObject routing, CoreOptions options, CancellationToken ct)
    {
        var config = XrayConfigBuilder.Build(outbounds, routing, options);

        // Проверку делает само ядро: ошибка конфигурации видна до запуска туннеля
        var (ok, problem) = await XrayProcess.TestConfigAsync(config, ct);
        if (!ok)
        {
            foreach (var line in problem.Split('\n'))
            {
                Log.Add(line);
            }
            // A rejected config throws instead of returning false. This way a bad config never
            // reaches the adapter-name retry.
            throw new CoreException("Ядро отклонило конфигурацию сервера: " + Log.LastError());
        }

        var xray = XrayProcess.Start(config, Log.Add);
        _xray = xray;
        // Allows up to 25 s. If the core stops early or times out, it is stopped and _xray cleared
        // before returning false.
        if (await xray.WaitForStartAsync(TimeSpan.FromSeconds(25), ct))
        {
            return true;
        }

        await StopCoreAsync();
        return false;
    }

    /// <summary>
    /// Убирает адаптеры, оставшиеся от прошлых запусков, и выбирает свободное имя для нового.
    /// </summary>
    private void PrepareAdapter(CoreOptions options)
    {
        // Cleanup is best effort. On an exception the error is logged and the current AdapterName
        // is kept.
        try
        {
            // Упавшая прошлая попытка оставила адаптер: его держит процесс, которого больше нет
            foreach (var (adapter, code) in WintunAdapters.RemoveStale())
            {
                var note = code == 0
                    ? $"Убран застрявший адаптер «{adapter}», оставшийся от прошлого запуска"
                    : $"Не удалось убрать застрявший адаптер «{adapter}»: " +
                      $"{new System.ComponentModel.Win32Exception(code).Message} (код {code})";
                Log.Add(note);
                ErrorLog.Write(note);
            }

            options.AdapterName = WintunAdapters.FreeName();
        }
        catch (Exception ex)
        {
            ErrorLog.Write("Не удалось проверить адаптеры туннеля", ex);
        }
    }

    /// <summary>
    /// Соединения, открытые до туннеля, не переходят в него сами — сбрасываем их,
    /// чтобы программы переподключились уже через туннель.
    /// </summary>
    private async Task TakeOverAsync(XrayProcess xray, CoreOptions options, CancellationToken ct)
    {
        // Runs after the tunnel is up, so failures are only logged and the session stays
        // connected. Cancellation still propagates.
        try
        {
            int self;
            using (var current = Process.GetCurrentProcess())
            {
                self = current.Id;
            }
            // The core's own process and this one are excluded so that their connections are not
            // reset.
            var (reset, problems) =
                await TunnelTakeover.RunAsync(options.AdapterName, new[] { xray.ProcessId, self }, ct);

            if (reset > 0)
            {
                Log.Add($"Сброшены соединения в обход туннеля: {reset}. Программы переподключатся уже через него");
            }
            foreach (var problem in problems)
            {
                Log.Add(problem);
                ErrorLog.Write(problem);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            ErrorLog.Write("Не удалось перевести в туннель соединения, открытые до него", ex);
        }
    }

    /// <summary>
    /// <c>Failed to setup adapter</c> / <c>0xC0000035</c> — процесс ядра не смог завести
    /// адаптер туннеля: прошлый так и висит в Windows. Уходим на другой, иначе не подключиться.
    /// </summary>
    private bool AdapterStuck(long attempt) => Log.Since(attempt)
        .Any(line => line.IndexOf("Failed to setup adapter", StringComparison.OrdinalIgnoreCase) >= 0 ||
                     line.IndexOf("0xC0000035", StringComparison.OrdinalIgnoreCase) >= 0);

    /// <summary>Ядро могло умереть само (неверный пароль, конфиг) — не оставляем мёртвый «подключён».</summary>
    private async Task WatchAsync(XrayProcess xray, ServerProfile server)
    {
        await xray.Exited;
        // Only the caller that clears _xray reports. If StopCoreAsync already took it, the exit
        // was expected and stays silent.
        if (Interlocked.CompareExchange(ref _xray, null, xray) == xray)
        {
            var message = "Ядро неожиданно остановилось: " + Log.LastError();
            Log.Add(message);
            ErrorLog.Write($"«{server.Name}»: {message}", null, Log.Snapshot(40));
            SetStatus(new CoreStatus(ConnectionState.Failed, server.Id, server.Name, DateTimeOffset.Now, message));
        }
    }

    /// <summary>true, если запущенный туннель действительно гасили: только о нём и есть смысл сообщать.</summary>
    private async Task<bool> StopCoreAsync()
    {
        // Exchange lets only one caller stop a given process, even when the watcher,
        // DisconnectAsync or Dispose race.
        var xray = Interlocked.Exchange(ref _xray, null);
        if (xray is null)
        {
            return false;
        }
        await xray.StopAsync();
        return true;
    }

    /// <summary>Отключение из асинхронного кода, поэтому блокирующий Wait не годится.</summary>
    public async Task DisconnectAsync()
    {
        await _gate.WaitAsync();
        try
        {
            if (await StopCoreAsync())
            {
                Log.Add("Отключено");
            }
            // Status is reset to Disconnected even when no core was running.
            SetStatus(CoreStatus.Disconnected);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Synchronous stop, for the end of the Windows session when nothing may be awaited: the core
    /// is killed at once, without the gate or Ctrl+C, and the status goes to Disconnected.
    /// </summary>
    public void StopNow()
    {
        Interlocked.Exchange(ref _xray, null)?.Kill();
        SetStatus(CoreStatus.Disconnected);
    }

    private void SetStatus(CoreStatus status)
    {
        _status = status;
        // Handlers run synchronously on the calling thread, inside the gate during connect and
        // disconnect.
        StatusChanged?.Invoke(status);
    }

    public void Dispose()
    {
        // Kills without waiting and without taking the gate.
        Interlocked.Exchange(ref _xray, null)?.Kill();
        _gate.Dispose();
    }
}
