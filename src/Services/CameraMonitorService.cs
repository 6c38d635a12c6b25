/*
 * Keeps the frames of the currently visible cameras up to date in the background, either by
 * polling one snapshot per camera in preview mode or by keeping one MJPEG stream open per visible
 * camera. Callers supply servers, cameras and the visible subset, then call StartMonitoring. That
 * call launches a single loop tagged with a version number, and every Start or Stop bumps that
 * number so older loops and stream tasks stop writing. Shared state (visible list, open streams,
 * stopped servers, view sizes) is guarded by one lock, while results are written straight onto the
 * Camera objects. Low-latency streams pass frames through a one-slot channel and are reopened
 * every 20 seconds by the streaming loop.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Channels;
using CommunityToolkit.Maui.Alerts;
using CommunityToolkit.Maui.Core;
using MobileClientV2.Models;

namespace MobileClientV2.Services
{
    /// <summary>
    /// Public calls may come from any thread while the monitor loop and per-camera stream tasks run
    /// on the thread pool, so the collections and flags below are only touched under _lock.
    /// </summary>
    public class CameraMonitorService : IDisposable
    {
        private readonly HttpApiService _apiService;

        /// <summary>
        /// Guards every collection and mode field here, but Camera properties are also written
        /// outside it by the running loops.
        /// </summary>
        private readonly object _lock = new();
        private ObservableCollection<Camera> _cameras = new();
        private List<Camera> _visibleCameras = new();
        private CancellationTokenSource _cts = new();
        private Task? _monitoringTask;
        /// <summary>
        /// Incremented by every start and stop; a loop or stream task compares its captured value
        /// with this one and stops writing once they differ.
        /// </summary>
        private int _monitorVersion;
        /// <summary>
        /// Chooses snapshot polling (true) or MJPEG streaming (false) for the next loop; read once
        /// when the loop starts.
        /// </summary>
        private bool _isPreviewMode = true;
        /// <summary>
        /// MonitorLoopAsync does nothing unless this is true; it is reset to true by SetCameras and
        /// StopMonitoring, and only SetVisibleCameras can turn it off.
        /// </summary>
        private bool _isMultiMode = true;
        private bool _isMultiViewLowLatencyEnabled;

        private readonly Dictionary<int, Server> _serversById = new();

        /// <summary>
        /// One cancellation source per camera that has a stream running; a camera present here is
        /// skipped by the streaming loop, so at most one stream is opened per camera.
        /// </summary>
        private readonly Dictionary<Camera, CancellationTokenSource> _activeMjpegStreams = new();

        // Servers reported offline; their streams are not re-opened until the next start.
        private readonly HashSet<int> _stoppedServerIds = new();

        /// <summary>
        /// Pause between two snapshot requests within one polling cycle.
        /// </summary>
        private readonly TimeSpan _intervalBetweenCameras = TimeSpan.FromMilliseconds(50);
        /// <summary>
        /// Pause after each full polling cycle, so each visible camera is refreshed about once
        /// every 5 seconds plus request time.
        /// </summary>
        private readonly TimeSpan _intervalAfterCycle = TimeSpan.FromMilliseconds(5000);
        /// <summary>
        /// Short retry interval while the visible list is empty, so newly shown cameras are picked
        /// up quickly.
        /// </summary>
        private readonly TimeSpan _intervalIfNoCameras = TimeSpan.FromMilliseconds(500);
        private DateTime _suppressErrorsUntil = DateTime.MinValue;
        /// <summary>
        /// After each start, connection errors are not shown on cameras for this long, which keeps
        /// the reconnecting state visible during the first attempts.
        /// </summary>
        private readonly TimeSpan _reconnectGracePeriod = TimeSpan.FromSeconds(2);

        /// <summary>
        /// These starting values are the same as the two-column setting in ConfigureMultiView.
        /// </summary>
        private int _multiViewFps = 8;
        private int _multiViewWidth = 480;
        private int _multiViewHeight = 270;
        private int _multiViewLowLatencyFps = 6;
        private int _multiViewLowLatencyWidth = 320;
        private int _multiViewLowLatencyHeight = 180;

        /// <summary>
        /// Each low-latency stream is cancelled after this lifetime; the streaming loop then sees
        /// the camera as free and opens a fresh stream.
        /// </summary>
        private static readonly TimeSpan LowLatencyStreamLifetime = TimeSpan.FromSeconds(20);
        public CameraMonitorService(HttpApiService apiService)
        {
            _apiService = apiService;
        }

        /// <summary>
        /// Rebuilds the server lookup from scratch, so servers left out of the new list are no
        /// longer found and their cameras get a server error.
        /// </summary>
        public void SetServers(IEnumerable<Server> servers)
        {
            if (servers == null)
                throw new ArgumentNullException(nameof(servers));

            lock (_lock)
            {
                _serversById.Clear();

                foreach (var s in servers)
                {
                    if (s == null)
                        continue;

                    // Null entries are skipped, and for duplicate IDs the later server wins.
                    _serversById[s.ID] = s;
                }
            }
        }

        /// <summary>
        /// Replaces the full camera set and empties the visible list, so nothing is fetched until
        /// SetVisibleCameras is called again.
        /// </summary>
        public void SetCameras(ObservableCollection<Camera> cameras)
        {
            lock (_lock)
            {
                _cameras = cameras;
                _visibleCameras.Clear();
                _isMultiMode = true;
            }
        }

        /// <summary>
        /// Sets which cameras get frames; streams of cameras that left the list are cancelled right
        /// away rather than waiting for the next streaming cycle.
        /// </summary>
        public void SetVisibleCameras(List<Camera> cameras, bool multiModeState = true)
        {
            lock (_lock)
            {
                // Membership uses the Camera type's own equality, the same comparison the stream
                // dictionary uses for its keys.
                var newSet = cameras.ToHashSet();

                var toCancel = _activeMjpegStreams.Keys.Where(cam => !newSet.Contains(cam)).ToList();
                foreach (var cam in toCancel)
                {
                    if (_activeMjpegStreams.TryGetValue(cam, out var cts))
                    {
                        try
                        {
                            cts.Cancel();
                            cts.Dispose();
                        }
                        catch { }
                        _activeMjpegStreams.Remove(cam);
                    }
                }

                // The list is stored as given, not copied; the loops take their own copy under the
                // lock at the start of each cycle.
                _visibleCameras = cameras;

                // A mode change here does not restart the loop: a loop already running keeps its
                // branch, and only streams opened afterwards read the new flag.
                if (_isMultiMode != multiModeState)
                {
                    _isMultiMode = multiModeState;
                }
            }
        }

        /// <summary>
        /// Picks stream rates and sizes by grid width: 1 column gives 10 fps at 640x360, 2 gives 8
        /// fps at 480x270, and any other value (0, negative, 3 or more) gives 6 fps at 320x180. The
        /// values are read when a stream opens, so open streams keep their old settings.
        /// </summary>
        public void ConfigureMultiView(int columnCount)
        {
            lock (_lock)
            {
                switch (columnCount)
                {
                    case 1:
                        _multiViewFps = 10;
                        _multiViewWidth = 640;
                        _multiViewHeight = 360;
                        _multiViewLowLatencyFps = 8;
                        _multiViewLowLatencyWidth = 480;
                        _multiViewLowLatencyHeight = 270;
                        break;

                    case 2:
                        _multiViewFps = 8;
                        _multiViewWidth = 480;
                        _multiViewHeight = 270;
                        _multiViewLowLatencyFps = 6;
                        _multiViewLowLatencyWidth = 320;
                        _multiViewLowLatencyHeight = 180;
                        break;

                    default:
                        _multiViewFps = 6;
                        _multiViewWidth = 320;
                        _multiViewHeight = 180;
                        _multiViewLowLatencyFps = 4;
                        _multiViewLowLatencyWidth = 320;
                        _multiViewLowLatencyHeight = 180;
                        break;
                }
            }
        }

        /// <summary>
        /// Takes effect for streams opened later; each stream chooses its variant once, in
        /// StreamSingleCameraAsync.
        /// </summary>
        public void ConfigureMultiViewLowLatency(bool isEnabled)
        {
            lock (_lock)
            {
                _isMultiViewLowLatencyEnabled = isEnabled;
            }
        }

        /// <summary>
        /// Stops any earlier loop first but keeps the visible list, so a restart resumes the same
        /// cameras.
        /// </summary>
        public void StartMonitoring(bool isPreviewMode)
        {
            StopMonitoring(false);
            _isPreviewMode = isPreviewMode;
            bool lowLatency;

            lock (_lock)
            {
                lowLatency = _isMultiViewLowLatencyEnabled;
                // A new start gives every server another chance, undoing StopServerStreams.
                _stoppedServerIds.Clear();
            }

            Console.WriteLine(
                $"[CAMERA MONITOR] Start: " +
                $"previewMode={isPreviewMode}, " +
                $"multiViewLowLatency={lowLatency}");

            // The increment in StopMonitoring already made older tasks stale; this second
            // increment gives the new loop its own number to capture.
            var version = Interlocked.Increment(ref _monitorVersion);
            // Errors reported in the next 2 seconds are suppressed by SetCameraErrorIfEmpty.
            _suppressErrorsUntil = DateTime.UtcNow.Add(_reconnectGracePeriod);

            // A fresh source is needed because the previous one was cancelled by StopMonitoring
            // and cannot be reset.
            _cts = new CancellationTokenSource();
            _monitoringTask = Task.Run(() => MonitorLoopAsync(_cts.Token, version));
        }

        public void StopMonitoring()
        {
            StopMonitoring(true);
        }

        /// <summary>
        /// Only tears down the loop and streams; nothing runs again until StartMonitoring is
        /// called.
        /// </summary>
        public void ForceReconnect()
        {
            StopMonitoring(false);
        }

        public void ResetVisibleCameraFrames()
        {
            lock (_lock)
            {
                foreach (var cam in _visibleCameras)
                {
                    cam.SnapshotBytes = null;
                    cam.ErrorMessage = null;
                }
            }
        }

        /// <summary>
        /// Clears the shown frame and error so the UI shows the reconnecting state; this touches
        /// only the given cameras and does not stop anything.
        /// </summary>
        public void MarkReconnecting(IEnumerable<Camera> cameras)
        {
            foreach (var cam in cameras)
            {
                cam.IsReconnecting = true;
                cam.ErrorMessage = null;
                cam.SnapshotBytes = null;
            }
        }

        /// <summary>
        /// Marks the visible cameras as reconnecting and then stops work while keeping the visible
        /// list, so a later StartMonitoring resumes the same cameras.
        /// </summary>
        public void PrepareForBackground()
        {
            lock (_lock)
            {
                foreach (var cam in _visibleCameras)
                {
                    cam.IsReconnecting = true;
                    cam.ErrorMessage = null;
                    cam.SnapshotBytes = null;
                }
            }
            StopMonitoring(false);
        }

        /// <summary>
        /// Cancels streams of every known camera on this server, not just visible ones, and blocks
        /// new streams for it until the next StartMonitoring. Only the streaming loop checks the
        /// blocked set; snapshot polling does not.
        /// </summary>
        public void StopServerStreams(int serverId)
        {
            lock (_lock)
            {
                _stoppedServerIds.Add(serverId);
                var relatedCams = _cameras
                    .Where(x => x.ServerID == serverId)
                    .ToList();

                foreach (var cam in relatedCams)
                {
                    if (_activeMjpegStreams.TryGetValue(cam, out var cts))
                    {
                        try
                        {
                            cts.Cancel();
                            cts.Dispose();
                        }
                        catch { }
                        _activeMjpegStreams.Remove(cam);
                    }

                    cam.IsReconnecting = false;
                    cam.SnapshotBytes = null;
                    // Set directly, not through SetCameraErrorIfEmpty, so it is shown even during
                    // the grace period and even if the camera still holds a frame.
                    cam.ErrorMessage = Localizer.GetString("CameraMonitorService_ConnectionError");
                }
            }
        }

        /// <summary>
        /// Also clears the visible list through StopMonitoring before disposing the current token
        /// source.
        /// </summary>
        public void Dispose()
        {
            StopMonitoring();
            _cts.Dispose();
        }

        private bool IsMultiViewLowLatencyEnabled()
        {
            lock (_lock)
            {
                return _isMultiMode && _isMultiViewLowLatencyEnabled;
            }
        }

        /// <summary>
        /// Shared teardown: the version bump makes every running task stale, cancellation wakes
        /// those waiting on delays or streams, and the dictionary is emptied so stream tasks skip
        /// their own removal.
        /// </summary>
        private void StopMonitoring(bool clearVisibleCameras)
        {
            // Bumped before cancelling, so a task woken by the cancel already sees itself as
            // stale.
            Interlocked.Increment(ref _monitorVersion);

            try
            {
                // Exceptions are swallowed here because the source may already have been disposed
                // by Dispose.
                _cts.Cancel();
            }
            catch { }

            lock (_lock)
            {
                // A snapshot of the entries is enumerated, and each source is both cancelled and
                // disposed; the stream task's own finally may dispose it again.
                foreach (var kv in _activeMjpegStreams.ToList())
                {
                    try
                    {
                        kv.Value.Cancel();
                        kv.Value.Dispose();
                    }
                    catch { }
                }

                _activeMjpegStreams.Clear();

                if (clearVisibleCameras)
                    _visibleCameras.Clear();

                // Every stop returns to multi mode, so the next loop will run unless
                // SetVisibleCameras turns it off again.
                _isMultiMode = true;
            }
        }

        /// <summary>
        /// Entry point of one monitor run: it picks polling or streaming once and then runs until
        /// stopped. Failures are swallowed, so a loop that fails ends quietly and only
        /// StartMonitoring starts another.
        /// </summary>
        private async Task MonitorLoopAsync(CancellationToken token, int version)
        {
            if (!IsCurrent(version, token)) return;
            // With no cameras set, the run ends at once and does not wait for cameras to arrive
            // later.
            if (_cameras == null || _cameras.Count == 0) return;

            try
            {
                // Preview mode polls snapshots; otherwise streams are opened. With multi mode off
                // neither branch runs, so the run does nothing.
                if (_isPreviewMode && _isMultiMode)
                {
                    await PerformPreviewModeRequest(token, version);
                }
                else if (_isMultiMode)
                {
                    await PerformMjpegStreaming(token, version);
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Fetches one snapshot per visible camera at a time, then pauses. With 3 cameras a cycle
        /// is three requests with 50 ms gaps, followed by a 5 s wait.
        /// </summary>
        private async Task PerformPreviewModeRequest(CancellationToken token, int version)
        {
            while (IsCurrent(version, token))
            {
                List<Camera> currentVisible;
                lock (_lock)
                {
                    // Copied under the lock so SetVisibleCameras can change the list while a cycle
                    // runs.
                    currentVisible = _visibleCameras.ToList();
                }

                if (currentVisible.Count == 0)
                {
                    await Task.Delay(_intervalIfNoCameras, token);
                    continue;
                }

                foreach (var cam in currentVisible)
                {
                    if (!IsCurrent(version, token)) return;
                    if (cam.IsDisabled)
                        continue;

                    try
                    {
                        var server = GetServerByCamera(cam);
                        if (!IsCurrent(version, token)) return;

                        if (server == null)
                        {
                            SetCameraErrorIfEmpty(cam, Localizer.GetString("CameraMonitorService_ServerError"), version, token);
                            continue;
                        }

                        // The request does not take the token, so a stop takes effect at the
                        // version check after it or at the next delay.
                        var bytes = await _apiService.GetCameraSnapshotBytesAsync(server, cam.CameraID);
                        if (!IsCurrent(version, token)) return;

                        // A successful frame replaces the previous one and clears error and
                        // reconnecting state; an empty result shows no-signal only if no frame is
                        // shown yet.
                        if (bytes != null && bytes.Length > 0)
                        {
                            cam.SnapshotBytes = bytes;
                            cam.ErrorMessage = null;
                            cam.IsReconnecting = false;
                        }
                        else
                        {
                            SetCameraErrorIfEmpty(cam, Localizer.GetString("CameraMonitorService_NoSignal"), version, token);
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        return;
                    }
                    catch (Exception)
                    {
                        SetCameraErrorIfEmpty(cam, Localizer.GetString("CameraMonitorService_ConnectionError"), version, token);
                    }

                    // Like every delay here, a cancellation during this wait throws and ends the
                    // run through MonitorLoopAsync.
                    await Task.Delay(_intervalBetweenCameras, token);

                    lock (_lock)
                    {
                        // Matching is by CameraID. If the camera just polled has left the visible
                        // list, the rest of this stale copy is skipped, and the next cycle starts
                        // from a fresh copy after the 5 s pause.
                        if (!_visibleCameras.Any(c => c.CameraID == cam.CameraID))
                        {
                            break;
                        }
                    }
                }

                await Task.Delay(_intervalAfterCycle, token);
            }
        }

        /// <summary>
        /// Every 500 ms, reconciles open streams with the visible list: it closes streams of hidden
        /// cameras and starts one background stream task for each visible camera that has none. A
        /// stream that ends on its own drops its entry and is reopened on the next pass.
        /// </summary>
        private async Task PerformMjpegStreaming(CancellationToken token, int version)
        {
            try
            {
                while (IsCurrent(version, token))
                {
                    List<Camera> currentVisible;

                    lock (_lock)
                    {
                        currentVisible = _visibleCameras.ToList();
                    }

                    RemoveInvisibleStreams(currentVisible);

                    foreach (var cam in currentVisible)
                    {
                        if (!IsCurrent(version, token)) return;
                        if (cam.IsDisabled)
                            continue;

                        lock (_lock)
                        {
                            // Skips cameras that already stream and cameras whose server was
                            // stopped by StopServerStreams.
                            if (_activeMjpegStreams.ContainsKey(cam) || _stoppedServerIds.Contains(cam.ServerID))
                            {
                                continue;
                            }
                        }

                        var server = GetServerByCamera(cam);
                        if (!IsCurrent(version, token)) return;

                        if (server == null)
                        {
                            SetCameraErrorIfEmpty(cam, Localizer.GetString("CameraMonitorService_ServerError"), version, token);
                            continue;
                        }

                        // Linked to the run token, so stopping the run also ends every stream,
                        // while one camera's stream can still be cancelled alone.
                        var streamCts = CancellationTokenSource.CreateLinkedTokenSource(token);

                        // The lock was released while looking up the server, so the version and
                        // the dictionary are checked again before the new source is registered.
                        lock (_lock)
                        {
                            if (!IsCurrent(version, token))
                            {
                                streamCts.Dispose();
                                return;
                            }

                            if (_activeMjpegStreams.ContainsKey(cam))
                            {
                                streamCts.Dispose();
                                continue;
                            }

                            _activeMjpegStreams[cam] = streamCts;
                        }

                        cam.ErrorMessage = null;

                        // The stream task is not awaited, which lets every camera stream in
                        // parallel; its result is only seen through the camera's properties and
                        // the dictionary entry.
                        _ = Task.Run(async () =>
                        {
                            try
                            {
                                await StreamSingleCameraAsync(server, cam, streamCts.Token, version);
                            }
                            catch (OperationCanceledException)
                            {
                            }
                            catch (Exception)
                            {
                                // A failure after a stop or an intentional cancel is not shown as
                                // an error.
                                if (!IsCurrent(version, token) || streamCts.IsCancellationRequested)
                                    return;

                                SetCameraErrorIfEmpty(cam, Localizer.GetString("CameraMonitorService_ConnectionError"), version, token);
                            }
                            finally
                            {
                                // After StopMonitoring the dictionary was already cleared and may
                                // belong to a newer run, so a stale task leaves it alone.
                                if (version == _monitorVersion)
                                {
                                    lock (_lock)
                                    {
                                        // Removes the entry only if it is still this task's
                                        // source; if a newer stream already took the camera's
                                        // slot, that entry stays.
                                        if (_activeMjpegStreams.TryGetValue(cam, out var currentCts) && currentCts == streamCts)
                                        {
                                            _activeMjpegStreams.Remove(cam);
                                        }
                                    }
                                }

                                try
                                {
                                    streamCts.Dispose();
                                }
                                catch { }
                            }
                        }, streamCts.Token);
                    }
                    // Fixed pace of the reconciliation pass; closed streams are reopened within
                    // about this long.
                    await Task.Delay(500, token);
                }
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                // Cleans up only while this run is still current; otherwise the streams in the
                // dictionary may belong to a newer run.
                if (version == _monitorVersion)
                {
                    lock (_lock)
                    {
                        foreach (var kv in _activeMjpegStreams.ToList())
                        {
                            try
                            {
                                kv.Value.Cancel();
                                kv.Value.Dispose();
                            }
                            catch { }
                        }

                        _activeMjpegStreams.Clear();
                    }
                }
            }
        }

        /// <summary>
        /// Chooses the stream variant once, when the stream opens; low latency applies only in
        /// multi mode with the option on.
        /// </summary>
        private Task StreamSingleCameraAsync(Server server, Camera cam, CancellationToken token, int version)
        {
            bool lowLatency;

            lock (_lock)
            {
                lowLatency = _isMultiMode && _isMultiViewLowLatencyEnabled;
            }

            return lowLatency
                ? StreamSingleCameraLowLatencyAsync(server, cam, token, version)
                : StreamSingleCameraQualityAsync(server, cam, token, version);
        }

        /// <summary>
        /// Forwards each received frame straight onto the camera until the stream ends, the token
        /// is cancelled or the run becomes stale.
        /// </summary>
        private async Task StreamSingleCameraQualityAsync(Server server, Camera cam, CancellationToken token, int version)
        {
            int fps;
            int width;
            int height;
            bool isMultiMode;

            lock (_lock)
            {
                isMultiMode = _isMultiMode;

                if (isMultiMode)
                {
                    fps = _multiViewFps;
                    width = _multiViewWidth;
                    height = _multiViewHeight;
                }
                else
                {
                    // Used when SetVisibleCameras has turned multi mode off; these streams also
                    // ask for acceleration.
                    fps = 25;
                    width = 640;
                    height = 360;
                }
            }

            // Caps the camera's decoder, if it has one, at the same rate requested from the
            // server.
            cam.MjpegDecoder?.SetMaxFps(fps);

            await foreach (var frameBytes in _apiService.GetCameraMjpegStreamAsync(
                               server,
                               cam.CameraID,
                               token,
                               fps,
                               width,
                               height,
                               preferAccelerated: !isMultiMode))
            {
                if (!IsCurrent(version, token))
                {
                    return;
                }

                cam.SnapshotBytes = frameBytes;
                cam.ErrorMessage = null;
                cam.IsReconnecting = false;
            }
        }

        /// <summary>
        /// Splits one stream into a receiver that keeps only the newest frame and a display loop
        /// that shows at most displayFps frames per second. The two run under a shared 20 s
        /// lifetime, after which the method returns normally and the streaming loop opens a new
        /// stream.
        /// </summary>
        private async Task StreamSingleCameraLowLatencyAsync(Server server, Camera cam, CancellationToken token, int version)
        {
            int fps;
            int width;
            int height;

            lock (_lock)
            {
                fps = _multiViewLowLatencyFps;
                width = _multiViewLowLatencyWidth;
                height = _multiViewLowLatencyHeight;
            }

            // The display rate is limited to 1–10 fps, while the server is still asked for the
            // unclamped rate.
            var displayFps = Math.Clamp(fps, 1, 10);

            cam.MjpegDecoder?.SetMaxFps(displayFps);

            // One slot that drops the oldest item means a new frame always replaces an unread one,
            // so the display never falls behind; asynchronous continuations keep the receiver from
            // running display code inline.
            var frameChannel = Channel.CreateBounded<byte[]>(new BoundedChannelOptions(1)
            {
                SingleReader = true,
                SingleWriter = true,
                FullMode = BoundedChannelFullMode.DropOldest,
                AllowSynchronousContinuations = false
            });

            // Cancelled by the caller's token or by the lifetime, whichever comes first, and
            // shared by receiver and display.
            using var lowLatencyCts = CancellationTokenSource.CreateLinkedTokenSource(token);
            lowLatencyCts.CancelAfter(LowLatencyStreamLifetime);

            // Started before the display loop and awaited only in the finally below, so both run
            // at the same time.
            var receiverTask = ReceiveLatestMjpegFramesAsync(
                server,
                cam,
                frameChannel.Writer,
                lowLatencyCts.Token,
                version,
                fps,
                width,
                height);

            var wasPlannedRotation = false;
            Exception? receiverError;

            try
            {
                try
                {
                    await DisplayLatestMjpegFramesAsync(
                        cam,
                        frameChannel.Reader,
                        lowLatencyCts.Token,
                        version,
                        displayFps);
                }
                catch (OperationCanceledException) when (lowLatencyCts.IsCancellationRequested)
                {
                    // The lifetime ran out, or the caller cancelled; only the first counts as a
                    // planned rotation.
                    wasPlannedRotation = !token.IsCancellationRequested;
                }
            }
            finally
            {
                try
                {
                    // Stops the receiver whether the display ended normally, by rotation or with
                    // an error.
                    lowLatencyCts.Cancel();
                }
                catch { }

                // The receiver reports its failure as a return value instead of throwing, so
                // awaiting it here cannot mask the display's own outcome.
                receiverError = await receiverTask;
            }

            // A cancellation by the caller takes priority over any receiver failure and ends the
            // stream task as cancelled.
            if (token.IsCancellationRequested)
            {
                token.ThrowIfCancellationRequested();
            }

            // Rethrown so the stream task in PerformMjpegStreaming can show a connection error.
            if (receiverError != null)
            {
                throw receiverError;
            }

            if (wasPlannedRotation)
            {
            }
        }

        /// <summary>
        /// Pushes every received frame into the channel and always completes the writer when it
        /// ends, which ends the display loop's wait. It returns the failure rather than throwing
        /// it, and null after a cancellation through its own token.
        /// </summary>
        private async Task<Exception?> ReceiveLatestMjpegFramesAsync(
            Server server,
            Camera cam,
            ChannelWriter<byte[]> writer,
            CancellationToken token,
            int version,
            int fps,
            int width,
            int height)
        {
            try
            {
                await foreach (var frameBytes in _apiService.GetCameraMjpegStreamAsync(
                                   server,
                                   cam.CameraID,
                                   token,
                                   fps,
                                   width,
                                   height,
                                   preferAccelerated: false))
                {
                    if (!IsCurrent(version, token))
                    {
                        return null;
                    }

                    // With one slot and DropOldest this write does not fail while the channel is
                    // open; an unread frame is simply replaced.
                    writer.TryWrite(frameBytes);
                }

                return null;
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                return null;
            }
            catch (Exception ex)
            {
                // Any failure, including a cancellation not caused by its token, is handed back to
                // the caller.
                return ex;
            }
            finally
            {
                writer.TryComplete();
            }
        }

        /// <summary>
        /// Shows the newest available frame, spacing frames at least 1/displayFps apart. For
        /// example, at 5 fps and a timer of 10,000,000 ticks per second, frames are at least
        /// 2,000,000 ticks (200 ms) apart.
        /// </summary>
        private async Task DisplayLatestMjpegFramesAsync(
            Camera cam,
            ChannelReader<byte[]> reader,
            CancellationToken token,
            int version,
            int displayFps)
        {
            displayFps = Math.Clamp(displayFps, 1, 10);

            // Max keeps the spacing at least one tick for very fast timers.
            var minimumFrameTicks = Math.Max(1, Stopwatch.Frequency / displayFps);
            long nextDisplayTimestamp = 0;

            // Ends normally once the receiver completes the writer and the channel is empty, and
            // throws on cancellation.
            while (await reader.WaitToReadAsync(token))
            {
                byte[] latestFrame = null!;

                // Drains everything available and keeps only the last frame.
                while (reader.TryRead(out var frame))
                {
                    latestFrame = frame;
                }

                // If data was signalled but nothing could be read, it goes back to waiting.
                if (latestFrame == null)
                {
                    continue;
                }

                var now = Stopwatch.GetTimestamp();

                // Too early for another frame: it waits out the rest of the spacing and then takes
                // any newer frame that came in meanwhile.
                if (nextDisplayTimestamp > now)
                {
                    var remainingTicks = nextDisplayTimestamp - now;

                    // Rounded up and at least 1 ms; 25,000 ticks left at 10,000,000 ticks per
                    // second is 2.5 ms, which gives a 3 ms wait.
                    var delayMilliseconds = Math.Max(
                        1,
                        (int)Math.Ceiling(
                            remainingTicks * 1000d / Stopwatch.Frequency));

                    await Task.Delay(delayMilliseconds, token);

                    while (reader.TryRead(out var newerFrame))
                    {
                        latestFrame = newerFrame;
                    }
                }

                if (!IsCurrent(version, token))
                {
                    return;
                }

                cam.SnapshotBytes = latestFrame;
                cam.ErrorMessage = null;
                cam.IsReconnecting = false;

                // Measured from after the frame was set, so time spent waiting for data is not
                // credited to the next frame.
                nextDisplayTimestamp =
                    Stopwatch.GetTimestamp() + minimumFrameTicks;

                latestFrame = null!;
            }
        }

        /// <summary>
        /// Cancels streams of cameras that are no longer visible and clears their status, so a
        /// hidden camera does not keep a stale reconnecting or error state.
        /// </summary>
        private void RemoveInvisibleStreams(List<Camera> currentVisible)
        {
            var visibleSet = currentVisible.ToHashSet();

            lock (_lock)
            {
                var toCancel = _activeMjpegStreams.Keys
                    .Where(cam => !visibleSet.Contains(cam))
                    .ToList();

                foreach (var cam in toCancel)
                {
                    if (_activeMjpegStreams.TryGetValue(cam, out var cts))
                    {
                        try
                        {
                            cts.Cancel();
                            cts.Dispose();
                        }
                        catch { }

                        _activeMjpegStreams.Remove(cam);
                    }

                    cam.IsReconnecting = false;
                    cam.ErrorMessage = null;
                }
            }
        }

        /// <summary>
        /// Shows an error only while no frame is shown, so a camera that had a picture keeps its
        /// last frame after a failure. Nothing is written for stale runs or during the grace period
        /// after a start.
        /// </summary>
        private void SetCameraErrorIfEmpty(Camera cam, string error, int version, CancellationToken token)
        {
            // During the grace period the camera also keeps its reconnecting flag.
            if (!IsCurrent(version, token) || DateTime.UtcNow < _suppressErrorsUntil) return;

            cam.IsReconnecting = false;

            if (cam.SnapshotBytes == null || cam.SnapshotBytes.Length == 0)
                cam.ErrorMessage = error;
        }

        /// <summary>
        /// A task is current only if neither its own token was cancelled nor a later start or stop
        /// changed the version.
        /// </summary>
        private bool IsCurrent(int version, CancellationToken token)
        {
            return !token.IsCancellationRequested && version == _monitorVersion;
        }

        /// <summary>
        /// Returns null when the camera's server is not among those given to SetServers; callers
        /// then show a server error.
        /// </summary>
        private Server? GetServerByCamera(Camera camera)
        {
            lock (_lock)
            {
                return _serversById.TryGetValue(camera.ServerID, out var server)
                    ? server
                    : null;
            }
        }
    }
}
