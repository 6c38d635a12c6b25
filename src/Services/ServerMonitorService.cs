/*
 * Tracks whether each server in an observable collection accepts TCP connections and publishes
 * that state with hysteresis, so one dropped probe does not flip the displayed status.
 * InitializeAsync runs one poll cycle and then starts a background loop that repeats a cycle after
 * each pause. Each cycle copies the current server list and probes every server, with at most two
 * probes running at once. Each probe connects up to twice, preferring IPv4 addresses. The result
 * goes into a per-server state record keyed by ID, host and port. Status changes are written to
 * the Server on the main thread, where the event is raised and a toast is shown. Dispose cancels
 * the shared token and releases the locks later on a separate task.
 */
using CommunityToolkit.Maui.Alerts;
using MobileClientV2.Models;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace MobileClientV2.Services
{
    /// <summary>
    /// Мониторинг доступности серверов c защитой от ложных обрывов.
    /// Сервер считается утерянным только после FailuresBeforeOffline
    /// последовательных неудачных циклов.
    /// Для каждого сервера разрешена одна активная проверка.
    /// </summary>
    public sealed class ServerMonitorService : IDisposable
    {
        /// <summary>
        /// The pause runs before each background cycle, so cycles start about 5 seconds after the
        /// previous one ends, not on a fixed 5-second clock.
        /// </summary>
        private static readonly TimeSpan PollInterval =
            TimeSpan.FromSeconds(5);

        /// <summary>
        /// Applies to one whole attempt: DNS resolution plus every address tried. The worst case
        /// for one server in one cycle is therefore 5 + 0.75 + 5 = 10.75 seconds.
        /// </summary>
        private static readonly TimeSpan ConnectionTimeout =
            TimeSpan.FromSeconds(5);

        /// <summary>
        /// Waited only between attempts in the same cycle, never after the last one.
        /// </summary>
        private static readonly TimeSpan RetryDelay =
            TimeSpan.FromMilliseconds(750);

        /// <summary>
        /// Failure timestamps older than this are dropped, so the offline threshold counts only
        /// failures from the last minute. A success also clears them.
        /// </summary>
        private static readonly TimeSpan FailureWindow =
            TimeSpan.FromMinutes(1);

        /// <summary>
        /// Количество неудачных циклов подряд, после которых
        /// сервер переводится в состояние OFFLINE.
        /// </summary>
        private const int FailuresBeforeOffline = 3;

        /// <summary>
        /// Количество успешных циклов подряд, после которых
        /// сервер считается снова доступным.
        /// </summary>
        private const int SuccessesBeforeOnline = 2;

        /// <summary>
        /// Количество попыток подключения внутри одного цикла.
        /// </summary>
        private const int AttemptsPerCycle = 2;

        /// <summary>
        /// Максимальное количество одновременных проверок разных серверов.
        /// </summary>
        private const int MaximumParallelChecks = 2;

        /// <summary>
        /// One token for the service's whole life. Cancelling it in Dispose stops a pending start,
        /// the loop's delay, waits for semaphores and connection attempts.
        /// </summary>
        private readonly CancellationTokenSource _cts = new();
        /// <summary>
        /// Serialises InitializeAsync. DisposeResourcesAsync also acquires it to wait out a start
        /// whose first poll is still running.
        /// </summary>
        private readonly SemaphoreSlim _startLock = new(1, 1);
        /// <summary>
        /// Keeps cycles from overlapping, which matters because the first poll runs on the caller's
        /// task and later cycles run on the background loop.
        /// </summary>
        private readonly SemaphoreSlim _pollLock = new(1, 1);

        /// <summary>
        /// Ограничивает одновременные мониторинг-соединения,
        /// чтобы они не конкурировали с основными запросами API.
        /// </summary>
        private readonly SemaphoreSlim _parallelCheckLock =
            new(MaximumParallelChecks, MaximumParallelChecks);

        /// <summary>
        /// Guards both _serversSource and _serversSnapshot. Collection-change events and polling
        /// cycles can run on different threads.
        /// </summary>
        private readonly object _serversLock = new();

        /// <summary>
        /// Entries are created on a server's first processed result and removed by
        /// CleanupUnusedStates once their key is absent from a finished cycle's list.
        /// </summary>
        private readonly ConcurrentDictionary<string, ServerHealthState> _serverStates =
            new();

        private ObservableCollection<Server>? _serversSource;
        /// <summary>
        /// Replaced as a whole on every collection change and read only through copies, so cycles
        /// never enumerate the observable collection itself.
        /// </summary>
        private List<Server> _serversSnapshot = new();

        /// <summary>
        /// Set only after a successful first poll; DisposeResourcesAsync awaits it.
        /// </summary>
        private Task? _monitorTask;
        private bool _isStarted;
        private bool _isDisposed;
        /// <summary>
        /// Keeps the asynchronous teardown to a single run, separate from _isDisposed, which
        /// Dispose sets synchronously.
        /// </summary>
        private bool _resourcesDisposed;

        /// <summary>
        /// Событие изменения фактического статуса сервера.
        /// </summary>
        public event Action<Server, bool>? ServerAvailabilityChanged;

        /// <summary>
        /// True from the start of the first poll, not only after the loop is running, and reset if
        /// that start throws.
        /// </summary>
        public bool IsStarted => _isStarted;

        /// <summary>
        /// The collection the monitor follows; a server added to it is probed from the next cycle.
        /// </summary>
        public ObservableCollection<Server>? Servers => _serversSource;

        /// <summary>
        /// Получает владельца коллекции серверов.
        /// </summary>
        public void SetServers(
            ObservableCollection<Server> servers)
        {
            // The null check comes before the disposal check, so a null argument reports
            // ArgumentNullException even on a disposed service.
            ArgumentNullException.ThrowIfNull(servers);
            ThrowIfDisposed();

            lock (_serversLock)
            {
                if (_serversSource is not null)
                {
                    // Detaching from the old collection stops its changes from overwriting the
                    // snapshot of the new one.
                    _serversSource.CollectionChanged -=
                        OnServersCollectionChanged;
                }

                _serversSource = servers;
                _serversSource.CollectionChanged +=
                    OnServersCollectionChanged;

                // Copied at once, so the next cycle sees the new list without waiting for a change
                // event.
                _serversSnapshot = servers.ToList();
            }

            Log("INFO",
                $"Список серверов обновлён. Количество: {servers.Count}");

            // Runs outside _serversLock and writes IsAvailable on the calling thread, unlike the
            // main-thread writes in PublishServerStatusAsync.
            foreach (var server in servers)
            {
                // A server already probed shows its published status, not the stored one.
                if (_serverStates.TryGetValue(GetServerKey(server), out var state))
                    lock (state.SyncRoot)
                        if (state.IsInitialized)
                            server.IsAvailable = state.PublishedAvailability;

                Log("INFO",
                    $"Сервер: {GetServerDescription(server)}; " +
                    $"текущий IsAvailable={server.IsAvailable}");
            }
        }

        /// <summary>
        /// Выполняет первичную проверку и запускает фоновый цикл.
        /// </summary>
        public async Task InitializeAsync()
        {
            ThrowIfDisposed();

            // Acquired before the try so the finally releases only a lock that was actually taken.
            // After Dispose the cancelled token makes this throw instead of starting.
            await _startLock.WaitAsync(_cts.Token);

            try
            {
                // Repeated calls return here, so at most one loop is started per service.
                if (_isStarted)
                {
                    Log("DEBUG",
                        "InitializeAsync уже был выполнен. " +
                        "Дополнительный цикл мониторинга не запускается.");
                    return;
                }

                _isStarted = true;

                Log("INFO",
                    "Запущена первичная проверка серверов.");

                // Первичная проверка выполняется до регистрации события,
                // чтобы на старте не отображалось ложное восстановление.
                await PollServersAsync(_cts.Token);

                // Passing CancellationToken.None makes Task.Run always start the delegate. The
                // loop watches the token itself and logs its own stop.
                _monitorTask = Task.Run(
                    () => MonitorLoopAsync(_cts.Token),
                    CancellationToken.None);

                Log("INFO",
                    $"Мониторинг запущен. " +
                    $"Пауза между циклами: " +
                    $"{PollInterval.TotalSeconds:0} сек.");
            }
            catch
            {
                // Clearing the flag lets a later InitializeAsync try again, for example after the
                // first poll was cancelled.
                _isStarted = false;
                throw;
            }
            finally
            {
                _startLock.Release();
            }
        }

        /// <summary>
        /// Освобождает ресурсы. Поток не блокируется.
        /// Фоновое завершение выполняется отдельной задачей.
        /// </summary>
        public void Dispose()
        {
            // Repeated calls do nothing. InitializeAsync and SetServers throw
            // ObjectDisposedException once the flag is set.
            if (_isDisposed)
                return;

            _isDisposed = true;

            Log("INFO",
                "Запрошена остановка мониторинга серверов.");

            // Clearing the snapshot makes any cycle that starts after this point find an empty
            // list and skip probing.
            lock (_serversLock)
            {
                if (_serversSource is not null)
                {
                    _serversSource.CollectionChanged -=
                        OnServersCollectionChanged;
                }

                _serversSource = null;
                _serversSnapshot.Clear();
            }

            try
            {
                // Exceptions from Cancel are ignored so Dispose always goes on to schedule the
                // teardown.
                _cts.Cancel();
            }
            catch
            {
            }

            // Not awaited, so Dispose returns at once while the loop and locks are shut down in
            // the background.
            _ = DisposeResourcesAsync();
        }

        private async Task MonitorLoopAsync(
            CancellationToken cancellationToken)
        {
            try
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    // The delay comes first because InitializeAsync already ran a cycle right
                    // before starting the loop.
                    await Task.Delay(PollInterval, cancellationToken);
                    await PollServersAsync(cancellationToken);
                }
            }
            catch (OperationCanceledException)
                when (cancellationToken.IsCancellationRequested)
            {
                // Only cancellation from this token counts as a normal stop. Any other exception
                // is logged below and ends the loop for good; nothing restarts it.
                Log("INFO",
                    "Цикл мониторинга остановлен.");
            }
            catch (Exception ex)
            {
                Log("ERROR",
                    $"Критическая ошибка цикла мониторинга: {ex}");
            }
        }

        /// <summary>
        /// Выполняет один цикл проверки всех серверов.
        /// Повторный параллельный цикл запрещается.
        /// </summary>
        private async Task PollServersAsync(
            CancellationToken cancellationToken)
        {
            // WaitAsync throws when cancelled, so the flag keeps the finally from releasing a lock
            // that was never taken.
            var pollLockTaken = false;

            try
            {
                await _pollLock.WaitAsync(cancellationToken);
                pollLockTaken = true;

                var servers = GetServersSnapshot();

                if (servers.Count == 0)
                {
                    Log("DEBUG",
                        "Проверка пропущена: список серверов пуст.");
                    return;
                }

                Log("DEBUG",
                    $"Начало цикла проверки. Серверов: {servers.Count}");

                // Select is lazy: WhenAll enumerates it and starts one task per server at once.
                // The limit of two concurrent probes is applied inside PollServerAsync.
                var tasks = servers.Select(
                    server => PollServerAsync(
                        server,
                        cancellationToken));

                await Task.WhenAll(tasks);

                // Uses this cycle's list, so states of servers removed from the collection are
                // dropped after the cycle. A server added back later starts uninitialised again.
                CleanupUnusedStates(servers);

                Log("DEBUG",
                    "Цикл проверки завершён.");
            }
            finally
            {
                if (pollLockTaken)
                    _pollLock.Release();
            }
        }

        private async Task PollServerAsync(
            Server server,
            CancellationToken cancellationToken)
        {
            var parallelLockTaken = false;

            try
            {
                // With five servers, two probe while three wait here. The wait ends on
                // cancellation.
                await _parallelCheckLock.WaitAsync(cancellationToken);
                parallelLockTaken = true;

                var result = await ProbeServerAsync(
                    server,
                    AttemptsPerCycle,
                    cancellationToken);

                // The slot stays held through result processing, including the main-thread status
                // write and any toast.
                await ProcessProbeResultAsync(
                    server,
                    result,
                    cancellationToken);
            }
            catch (OperationCanceledException)
                when (cancellationToken.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                Log("ERROR",
                    $"Неожиданная ошибка проверки " +
                    $"{GetServerDescription(server)}: {ex}");
            }
            finally
            {
                if (parallelLockTaken)
                    _parallelCheckLock.Release();
            }
        }

        private async Task<ServerProbeResult> ProbeServerAsync(
            Server server,
            int attempts,
            CancellationToken cancellationToken)
        {
            // Total time covers every attempt and the retry delay. Each attempt's own time is
            // measured separately for the log.
            var totalStopwatch = Stopwatch.StartNew();

            var host = server.IP?.Trim() ?? string.Empty;

            // A blank address or a bad port returns a failure without connecting. It still counts
            // as a failed cycle in ProcessProbeResultAsync.
            if (string.IsNullOrWhiteSpace(host))
            {
                totalStopwatch.Stop();

                return new ServerProbeResult(
                    false,
                    totalStopwatch.Elapsed,
                    "Адрес сервера не указан");
            }

            if (server.Port <= 0 || server.Port > 65535)
            {
                totalStopwatch.Stop();

                return new ServerProbeResult(
                    false,
                    totalStopwatch.Elapsed,
                    $"Некорректный порт: {server.Port}");
            }

            string? lastError = null;

            for (var attempt = 1;
                 attempt <= attempts;
                 attempt++)
            {
                cancellationToken.ThrowIfCancellationRequested();

                var attemptStopwatch = Stopwatch.StartNew();

                try
                {
                    // Linked to the service token so that Dispose and the per-attempt timeout both
                    // cancel the connection. It is created and disposed once per attempt.
                    using var timeoutCts =
                        CancellationTokenSource
                            .CreateLinkedTokenSource(
                                cancellationToken);

                    timeoutCts.CancelAfter(ConnectionTimeout);

                    Log("DEBUG",
                        $"Проверка {GetServerDescription(server)}, " +
                        $"попытка {attempt}/{attempts}.");

                    var connectedAddress =
                        await ConnectWithIPv4PriorityAsync(
                            host,
                            server.Port,
                            timeoutCts.Token);

                    attemptStopwatch.Stop();
                    totalStopwatch.Stop();

                    Log("DEBUG",
                        $"Успешное подключение к " +
                        $"{GetServerDescription(server)}. " +
                        $"Адрес={connectedAddress}, " +
                        $"семейство={connectedAddress.AddressFamily}, " +
                        $"попытка {attempt}/{attempts}, " +
                        $"время попытки=" +
                        $"{attemptStopwatch.Elapsed.TotalMilliseconds:0} мс.");

                    // SuccessfulAttempt is 1-based. For example, 2 means the first attempt failed
                    // and the retry connected.
                    return new ServerProbeResult(
                        true,
                        totalStopwatch.Elapsed,
                        null,
                        attempt);
                }
                catch (OperationCanceledException)
                    when (cancellationToken.IsCancellationRequested)
                {
                    throw;
                }
                catch (OperationCanceledException)
                {
                    lastError =
                        $"Таймаут подключения: " +
                        $"{ConnectionTimeout.TotalSeconds:0} сек.";
                }
                catch (SocketException ex)
                {
                    lastError =
                        $"SocketError={ex.SocketErrorCode}; " +
                        $"{ex.Message}";
                }
                catch (Exception ex)
                {
                    lastError =
                        $"{ex.GetType().Name}: {ex.Message}";
                }
                finally
                {
                    // On success the stopwatch was already stopped; stopping it again has no
                    // effect.
                    attemptStopwatch.Stop();
                }

                Log("WARNING",
                    $"Неудачная попытка подключения к " +
                    $"{GetServerDescription(server)}. " +
                    $"Попытка {attempt}/{attempts}, " +
                    $"время=" +
                    $"{attemptStopwatch.Elapsed.TotalMilliseconds:0} мс. " +
                    $"Ошибка: {lastError}");

                // With AttemptsPerCycle = 2, one failed first attempt causes a single 750 ms pause
                // before the second attempt.
                if (attempt < attempts)
                {
                    await Task.Delay(
                        RetryDelay,
                        cancellationToken);
                }
            }

            totalStopwatch.Stop();

            return new ServerProbeResult(
                false,
                totalStopwatch.Elapsed,
                lastError ?? "Неизвестная ошибка подключения");
        }

        /// <summary>
        /// Для доменного имени сначала пробует все IPv4-адреса,
        /// а IPv6 использует только как запасной вариант.
        /// Это устраняет ложные отказы, когда DNS возвращает IPv6,
        /// а TCP-порт слушает только IPv4-интерфейс.
        /// </summary>
        private static async Task<IPAddress> ConnectWithIPv4PriorityAsync(
            string host,
            int port,
            CancellationToken cancellationToken)
        {
            IPAddress[] addresses;

            // A literal IPv4 or IPv6 address skips DNS entirely.
            if (IPAddress.TryParse(host, out var parsedAddress))
            {
                addresses = [parsedAddress];
            }
            else
            {
                Log("DEBUG",
                    $"Разрешение DNS-имени: {host}.");

                // DNS uses the attempt's timeout token, so slow resolution eats into the same 5
                // seconds as the connects.
                addresses = await Dns.GetHostAddressesAsync(
                    host,
                    cancellationToken);
            }

            if (addresses.Length == 0)
            {
                // Surfaces as a SocketException so ProbeServerAsync records it through its socket
                // error branch.
                throw new SocketException(
                    (int)SocketError.HostNotFound);
            }

            // OrderBy is stable, so DNS order is kept within each family. For example, [v6a, v4a,
            // v6b, v4b] becomes [v4a, v4b, v6a, v6b].
            var orderedAddresses = addresses
                .Where(address =>
                    address.AddressFamily ==
                        AddressFamily.InterNetwork ||
                    address.AddressFamily ==
                        AddressFamily.InterNetworkV6)
                .OrderBy(address =>
                    address.AddressFamily ==
                        AddressFamily.InterNetwork
                        ? 0
                        : 1)
                .ToArray();

            if (orderedAddresses.Length == 0)
            {
                throw new SocketException(
                    (int)SocketError.AddressFamilyNotSupported);
            }

            Log("DEBUG",
                $"Для узла {host} найдены адреса: " +
                $"{string.Join(", ", orderedAddresses.Select(address => $"{address} ({address.AddressFamily})"))}.");

            Exception? lastException = null;

            // Addresses are tried one after another under one shared token, so a slow early
            // address can use up the time left for later ones.
            foreach (var address in orderedAddresses)
            {
                cancellationToken.ThrowIfCancellationRequested();

                var addressStopwatch = Stopwatch.StartNew();

                try
                {
                    // The client is disposed right after ConnectAsync succeeds. The probe only
                    // checks that the port accepts a connection and sends no data.
                    using var tcpClient =
                        new TcpClient(address.AddressFamily);

                    Log("DEBUG",
                        $"Попытка TCP-подключения к " +
                        $"{address}:{port}; " +
                        $"семейство={address.AddressFamily}.");

                    await tcpClient.ConnectAsync(
                        address,
                        port,
                        cancellationToken);

                    addressStopwatch.Stop();

                    Log("DEBUG",
                        $"TCP-подключение успешно: " +
                        $"{address}:{port}; " +
                        $"время=" +
                        $"{addressStopwatch.Elapsed.TotalMilliseconds:0} мс.");

                    return address;
                }
                catch (OperationCanceledException)
                {
                    addressStopwatch.Stop();
                    throw;
                }
                catch (SocketException ex)
                {
                    addressStopwatch.Stop();
                    lastException = ex;

                    Log("DEBUG",
                        $"TCP-подключение не удалось: " +
                        $"{address}:{port}; " +
                        $"SocketError={ex.SocketErrorCode}; " +
                        $"сообщение={ex.Message}; " +
                        $"время=" +
                        $"{addressStopwatch.Elapsed.TotalMilliseconds:0} мс.");
                }
                catch (Exception ex)
                {
                    addressStopwatch.Stop();
                    lastException = ex;

                    Log("DEBUG",
                        $"TCP-подключение не удалось: " +
                        $"{address}:{port}; " +
                        $"{ex.GetType().Name}: {ex.Message}; " +
                        $"время=" +
                        $"{addressStopwatch.Elapsed.TotalMilliseconds:0} мс.");
                }
            }

            // Only a SocketException from the last address tried is rethrown. If that last failure
            // was some other exception, NetworkUnreachable is reported instead.
            if (lastException is SocketException socketException)
                throw socketException;

            throw new SocketException(
                (int)SocketError.NetworkUnreachable);
        }

        /// <summary>
        /// Обновляет состояние сервера.
        /// Пока успешных проверок недостаточно,
        /// фактический статус не изменяется.
        /// </summary>
        private async Task ProcessProbeResultAsync(
            Server server,
            ServerProbeResult result,
            CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var key = GetServerKey(server);

            // States are created lazily here, so a state exists only for servers that have had at
            // least one result processed.
            var state = _serverStates.GetOrAdd(
                key,
                _ => new ServerHealthState());

            // Stays null unless this result crosses a threshold. A non-null value is the new
            // published availability.
            bool? statusTransition = null;
            bool isFirstResult;
            int failureCount;
            int successCount;
            bool publishedAvailability;

            // Several results with the same key would update one shared state, so every read and
            // write happens under its SyncRoot.
            lock (state.SyncRoot)
            {
                var now = DateTimeOffset.UtcNow;

                state.LastCheckUtc = now;
                state.LastResponseTime = result.Elapsed;
                state.LastError = result.Error;

                // Pruning before anything else stops failures older than a minute from counting
                // toward this result.
                RemoveExpiredFailures(state, now);

                isFirstResult = !state.IsInitialized;

                // The first result starts from the server's current IsAvailable value and resets
                // both counters.
                if (isFirstResult)
                {
                    state.IsInitialized = true;
                    state.PublishedAvailability =
                        server.IsAvailable;
                    state.FailureTimes.Clear();
                    state.ConsecutiveSuccesses = 0;
                }

                // Any success clears the failure history, so reaching offline needs three failures
                // with no success between them.
                if (result.IsAlive)
                {
                    state.FailureTimes.Clear();

                    // On the first result a success publishes online at once, without the
                    // two-success recovery.
                    if (isFirstResult)
                    {
                        state.PublishedAvailability = true;
                        state.ConsecutiveSuccesses = 0;
                    }
                    else if (state.PublishedAvailability)
                    {
                        state.ConsecutiveSuccesses = 0;
                    }
                    else
                    {
                        // Recovery counts only while the server is published offline. For example,
                        // success one sets the count to 1, success two reaches 2 and flips to
                        // online.
                        state.ConsecutiveSuccesses++;

                        if (state.ConsecutiveSuccesses >=
                            SuccessesBeforeOnline)
                        {
                            state.PublishedAvailability = true;
                            state.ConsecutiveSuccesses = 0;
                            statusTransition = true;
                        }
                    }
                }
                else
                {
                    // A failure restarts recovery. A server that is offline and recovering needs
                    // two fresh successes in a row.
                    state.ConsecutiveSuccesses = 0;
                    state.FailureTimes.Enqueue(now);

                    RemoveExpiredFailures(state, now);

                    // The threshold applies only while the server is published online. For
                    // example, failures at roughly 0 s, 16 s and 32 s are all inside one minute,
                    // so the third one flips it offline. A first result that fails keeps whatever
                    // IsAvailable was seeded.
                    if (state.PublishedAvailability &&
                        state.FailureTimes.Count >= FailuresBeforeOffline)
                    {
                        state.PublishedAvailability = false;
                        statusTransition = false;
                    }
                }

                // Values are copied inside the lock so logging and publishing can run outside it.
                failureCount = state.FailureTimes.Count;
                successCount = state.ConsecutiveSuccesses;
                publishedAvailability =
                    state.PublishedAvailability;
            }

            LogProbeResult(
                server,
                result,
                failureCount,
                successCount,
                publishedAvailability);

            // The first result is written to the Server without raising the event or showing a
            // toast, even if the value changed.
            if (isFirstResult)
            {
                await PublishServerStatusAsync(
                    server,
                    publishedAvailability,
                    invokeEvent: false);

                return;
            }

            if (statusTransition is null)
                return;

            var newAvailability = statusTransition.Value;

            // The event is raised and a toast shown only on a real threshold crossing, never on
            // every cycle.
            await PublishServerStatusAsync(
                server,
                newAvailability,
                invokeEvent: true);

            if (newAvailability)
            {
                Log("ONLINE",
                    $"Соединение восстановлено после " +
                    $"{SuccessesBeforeOnline} успешных циклов: " +
                    $"{GetServerDescription(server)}");

                await ShowNotification(
                    server.Name + ": " +
                    Localizer.GetString("Common_ConnectionRestored"));
            }
            else
            {
                Log("OFFLINE",
                    $"Соединение потеряно после " +
                    $"{FailuresBeforeOffline} неудачных циклов: " +
                    $"{GetServerDescription(server)}");

                await ShowNotification(
                    server.Name + ": " +
                    Localizer.GetString("Common_ConnectionLost"));
            }
        }

        private static void RemoveExpiredFailures(
            ServerHealthState state,
            DateTimeOffset now)
        {
            // Timestamps are enqueued in time order, so only the front needs checking. A failure
            // exactly one minute old is kept because the comparison is strict.
            while (state.FailureTimes.Count > 0 &&
                   now - state.FailureTimes.Peek() > FailureWindow)
            {
                state.FailureTimes.Dequeue();
            }
        }

        private async Task PublishServerStatusAsync(
            Server server,
            bool isAvailable,
            bool invokeEvent)
        {
            // The property write and the event handlers both run on the main thread.
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                // The property is written only when it differs. The event still fires whenever
                // invokeEvent is true.
                if (server.IsAvailable != isAvailable)
                {
                    Log("STATUS",
                        $"{GetServerDescription(server)}: " +
                        $"{server.IsAvailable} -> {isAvailable}");

                    server.IsAvailable = isAvailable;
                }

                if (invokeEvent)
                {
                    ServerAvailabilityChanged?.Invoke(
                        server,
                        isAvailable);
                }
            });
        }

        /// <summary>
        /// Any kind of collection change rebuilds the whole snapshot. This runs on whichever thread
        /// changed the collection.
        /// </summary>
        private void OnServersCollectionChanged(
            object? sender,
            NotifyCollectionChangedEventArgs e)
        {
            RefreshServersSnapshot();
        }

        private void RefreshServersSnapshot()
        {
            lock (_serversLock)
            {
                // After Dispose the source is null, so a late change event leaves an empty list.
                _serversSnapshot =
                    _serversSource?.ToList() ??
                    [];
            }

            Log("INFO",
                $"Снимок списка серверов обновлён. " +
                $"Количество: {_serversSnapshot.Count}");
        }

        private List<Server> GetServersSnapshot()
        {
            lock (_serversLock)
            {
                // Dispose clears the stored list in place, so handing out a copy keeps a running
                // cycle's list intact.
                return _serversSnapshot.ToList();
            }
        }

        private void CleanupUnusedStates(
            IReadOnlyCollection<Server> currentServers)
        {
            // The keys already hold lowercased hosts; the case-insensitive set also ignores case
            // in the ID part.
            var currentKeys = currentServers
                .Select(GetServerKey)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            // Keys of a ConcurrentDictionary are a point-in-time copy, so removing entries inside
            // this loop is allowed.
            foreach (var key in _serverStates.Keys)
            {
                if (currentKeys.Contains(key))
                    continue;

                if (_serverStates.TryRemove(key, out _))
                {
                    Log("DEBUG",
                        $"Удалено неиспользуемое состояние сервера: {key}");
                }
            }
        }

        /// <summary>
        /// A toast failure is logged and swallowed, so it cannot fail the probe that triggered it.
        /// </summary>
        private async Task ShowNotification(string message)
        {
            try
            {
                await MainThread.InvokeOnMainThreadAsync(async () =>
                {
                    // The third argument is the toast's text size.
                    var toast = Toast.Make(
                        message,
                        CommunityToolkit.Maui.Core.ToastDuration.Short,
                        14);

                    await toast.Show();
                });
            }
            catch (Exception ex)
            {
                Log("WARNING",
                    $"Не удалось показать Toast: {ex.Message}");
            }
        }

        private static void LogProbeResult(
            Server server,
            ServerProbeResult result,
            int failureCount,
            int successCount,
            bool publishedAvailability)
        {
            // Failed probes are logged at WARNING level, so the failure counter can be followed
            // without DEBUG output.
            var state = result.IsAlive
                ? "OK"
                : "FAIL";

            var successfulAttempt =
                result.SuccessfulAttempt?.ToString() ?? "-";

            Log(result.IsAlive ? "DEBUG" : "WARNING",
                $"[{state}] " +
                $"{GetServerDescription(server)}; " +
                $"time={result.Elapsed.TotalMilliseconds:0} ms; " +
                $"successfulAttempt={successfulAttempt}; " +
                $"published={publishedAvailability}; " +
                $"failures={failureCount}/{FailuresBeforeOffline}; " +
                $"recovery={successCount}/{SuccessesBeforeOnline}; " +
                $"error={result.Error ?? "-"}");
        }

        private static void Log(string level, string message)
        {
            Console.WriteLine(
                $"[ServerMonitor] {DateTime.Now:HH:mm:ss.fff} " +
                $"[{level}] {message}");
        }

        /// <summary>
        /// A server's identity is its ID, its trimmed lowercased host and its port. For example, ID
        /// 7, host " Host.Local " and port 443 give "7|host.local|443". Changing the IP or port
        /// starts a new state, and the old one is removed after the cycle.
        /// </summary>
        private static string GetServerKey(Server server)
        {
            var normalizedHost =
                server.IP?.Trim().ToLowerInvariant() ??
                string.Empty;

            return $"{server.ID}|{normalizedHost}|{server.Port}";
        }

        private static string GetServerDescription(Server server)
        {
            return
                $"{server.Name} " +
                $"[ID={server.ID}, {server.IP}:{server.Port}]";
        }

        private void ThrowIfDisposed()
        {
            if (_isDisposed)
            {
                throw new ObjectDisposedException(
                    nameof(ServerMonitorService));
            }
        }

        private async Task DisposeResourcesAsync()
        {
            if (_resourcesDisposed)
                return;

            _resourcesDisposed = true;

            try
            {
                // A start still running its first poll ends before the locks are disposed.
                await _startLock.WaitAsync().ConfigureAwait(false);
                // Read after taking the start lock, so a start that was running has either set the
                // task or failed.
                if (_monitorTask is not null)
                {
                    await _monitorTask.ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                Log("WARNING",
                    $"Ошибка при завершении мониторинга: {ex.Message}");
            }

            // Disposal happens only after the loop and any pending start have ended. Exceptions
            // are ignored so the final log line is still written.
            try
            {
                _cts.Dispose();
                _startLock.Dispose();
                _pollLock.Dispose();
                _parallelCheckLock.Dispose();
            }
            catch
            {
            }

            Log("INFO",
                "Ресурсы ServerMonitorService освобождены.");
        }

        /// <summary>
        /// Mutable per-server record. ProcessProbeResultAsync changes it only under SyncRoot, and
        /// SetServers reads it under SyncRoot.
        /// </summary>
        private sealed class ServerHealthState
        {
            public object SyncRoot { get; } = new();

            /// <summary>
            /// Failure timestamps, oldest first, limited to FailureWindow and cleared by any
            /// success.
            /// </summary>
            public Queue<DateTimeOffset> FailureTimes { get; } = new();

            public bool IsInitialized { get; set; }

            /// <summary>
            /// The status the service has decided on. It can lag behind the latest raw probe result
            /// because of the thresholds.
            /// </summary>
            public bool PublishedAvailability { get; set; }

            /// <summary>
            /// Grows only while the server is published offline and is reset to zero at every other
            /// point.
            /// </summary>
            public int ConsecutiveSuccesses { get; set; }

            public DateTimeOffset LastCheckUtc { get; set; }

            public TimeSpan LastResponseTime { get; set; }

            public string? LastError { get; set; }
        }

        /// <summary>
        /// SuccessfulAttempt is set only on success; Error is null only on success.
        /// </summary>
        private readonly record struct ServerProbeResult(
            bool IsAlive,
            TimeSpan Elapsed,
            string? Error,
            int? SuccessfulAttempt = null);
    }
}
