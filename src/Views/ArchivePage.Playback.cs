/*
 * Drives archive playback for one camera: exporting a time range to a shareable MP4, pausing and
 * seeking, moving on across sequences and days, setting the server stream speed, refreshing cached
 * sequences, and advancing a local clock that derives the playback position. The local position is
 * not read from the stream; a dispatcher timer computes it from wall-clock time elapsed since a
 * base time, multiplied by the speed. Long async chains re-check shared version counters after
 * each await and give up once a newer request has replaced them. Those counters are the
 * play-request, date-change, speed-request, seek-request and stream versions. The
 * _isSequenceTransitionInProgress flag is set by the timer tick and cleared by the transition
 * methods, so only one cross-sequence move runs at a time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MobileClientV2.Services;
using MobileClientV2.ViewModels;
using MobileClientV2.Models;
using Microsoft.Maui.Controls;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Storage;
using Platform = Microsoft.Maui.ApplicationModel.Platform;
using View = Android.Views.View;
using LinearLayout = Android.Widget.LinearLayout;
using Image = Microsoft.Maui.Controls.Image;
using Bitmap = Android.Graphics.Bitmap;
using BitmapFactory = Android.Graphics.BitmapFactory;
using Color = Microsoft.Maui.Graphics.Color;

namespace MobileClientV2.Views;

public partial class ArchivePage : ContentPage
{
    /// <summary>
    /// Starts a server-side export, polls its status once a second, downloads the finished bytes,
    /// writes them to the cache directory and opens the share sheet; a blank session id means the
    /// export never started.
    /// </summary>
    private async Task RunArchiveExportAsync(DateTime start, DateTime end)
    {
        var sessionId = await _httpApiService.StartArchiveExportAsync(
            _server, _camera.CameraID, start, end);

        if (string.IsNullOrWhiteSpace(sessionId))
        {
            await DisplayAlert(Localizer.GetString("CameraPage_BottomArchiveLabel"), Localizer.GetString("Common_ArchiveExportStartError"), Localizer.GetString("Common_Ok"));
            return;
        }

        // The no-data label is reused as the export progress indicator, so it is made visible even
        // while video is shown.
        ArchiveNoDataLabel.Text = Localizer.GetString("Common_ArchiveExport") + "...";
        ArchiveNoDataLabel.IsVisible = true;

        // The loop ends only on a null status, success, error or cancellation.
        while (true)
        {
            await Task.Delay(1000);

            var status = await _httpApiService.GetArchiveExportStatusAsync(_server, sessionId);
            if (status is null)
            {
                await DisplayAlert(Localizer.GetString("CameraPage_BottomArchiveLabel"), Localizer.GetString("Common_ArchiveExportStatusError"), Localizer.GetString("Common_Ok"));
                return;
            }

            ArchiveNoDataLabel.Text = $"{Localizer.GetString("Common_ArchiveExport")}... {status.Percent}%";

            if (status.IsSuccess)
                break;

            if (status.IsError || status.IsCanceled)
            {
                // Shows the server's error text when it is non-empty, otherwise a generic
                // not-completed message.
                await DisplayAlert(
                    Localizer.GetString("CameraPage_BottomArchiveLabel"),
                    status.Error.Length > 0 ? status.Error : Localizer.GetString("Common_ArchiveExportNotCompleted"),
                    Localizer.GetString("Common_Ok"));
                return;
            }
        }

        var bytes = await _httpApiService.DownloadArchiveExportAsync(_server, sessionId);
        if (bytes is null || bytes.Length == 0)
        {
            await DisplayAlert(Localizer.GetString("CameraPage_BottomArchiveLabel"), Localizer.GetString("Common_ArchiveDownloadError"), Localizer.GetString("Common_Ok"));
            return;
        }

        // Start is written with date and time but end with time only, so an export that crosses
        // midnight shows only the end's clock time.
        var fileName = $"{_camera.Name}_{start:yyyyMMdd_HHmmss}_{end:HHmmss}.mp4";
        // Splitting on invalid file-name characters and joining with "_" replaces each such
        // character with an underscore, e.g. a camera name "A/B" gives "A_B".
        var filePath = Path.Combine(FileSystem.CacheDirectory, string.Join("_", fileName.Split(Path.GetInvalidFileNameChars())));
        await File.WriteAllBytesAsync(filePath, bytes);

        await Share.Default.RequestAsync(new ShareFileRequest
        {
            Title = Localizer.GetString("Common_ArchiveExport"),
            File = new ShareFile(filePath)
        });

        // Restarts the stream at the stored playback time, without keeping the playing state, and
        // only when the selected day has cached sequences.
        if (_hasArchiveForSelectedDate && _archiveSequences.Count > 0)
            await StartArchiveStreamAtTimeAsync(_archivePlaybackTime, preservePlaybackState: false);
    }
    /// <summary>
    /// Incrementing the play-request version makes any pending TryPrepareNearestFutureArchiveAsync
    /// return false. Local state and UI are reset first, and speed 0 is sent to the server last.
    /// </summary>
    private async Task PauseArchivePlaybackAsync()
    {
        Interlocked.Increment(ref _archivePlayRequestVersion);

        StopArchivePlaybackTimer();

        _isPlaying = false;
        PlayPauseButton.Text = "\uf04b";

        FlushArchiveAudio();
        if (_isArchiveLandscape)
        {
            _archiveOverlayMenuService?.Update(GetArchiveOverlayState());
        }

        // Speed 0 is also stored as the desired server speed, which the bootstrap path reads as
        // "not playing".
        await ApplyArchiveStreamSpeedAsync(0);
    }

    /// <summary>
    /// The timeline starts at midnight of the camera's archive start, or at the fallback start when
    /// that is missing or unparseable. It ends now. If the start is not earlier than the end, the
    /// start becomes midnight of the day before today.
    /// </summary>
    private void InitializeArchiveTimelineBounds()
    {
        var cameraArchiveStart = NormalizeArchiveBoundary(_camera.ArchiveStart);
        _timelineTotalStart = cameraArchiveStart != default
            ? cameraArchiveStart.Date
            : ArchiveTimelineFallbackStart;
        _timelineTotalEnd = DateTime.Now;

        if (_timelineTotalStart >= _timelineTotalEnd)
            _timelineTotalStart = _timelineTotalEnd.Date.AddDays(-1);
    }

    /// <summary>
    /// Returns default (treated by callers as "no value") for blank or unparseable input; UTC
    /// results are converted to local time, other kinds are kept as parsed.
    /// </summary>
    private static DateTime NormalizeArchiveBoundary(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return default;

        // Tries the round-trip ISO layout first, so a value ending in "Z" or an offset is read
        // exactly regardless of the device culture.
        if (DateTime.TryParseExact(value, "yyyy-MM-ddTHH:mm:ss.FFFFFFFK", CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var invariant))
            return invariant.Kind == DateTimeKind.Utc ? invariant.ToLocalTime() : invariant;

        // Falls back to the device culture for other layouts.
        if (DateTime.TryParse(value, CultureInfo.CurrentCulture, DateTimeStyles.AllowWhiteSpaces, out var current))
            return current.Kind == DateTimeKind.Utc ? current.ToLocalTime() : current;

        return default;
    }

    /// <summary>
    /// Only ever widens the bounds. The start moves back to midnight of an earlier time. The end
    /// becomes now, or one second past a future time. A range that would still be empty is
    /// stretched to one day after the start.
    /// </summary>
    private void EnsureTimelineBoundsInclude(DateTime time)
    {
        if (time < _timelineTotalStart)
        {
            _timelineTotalStart = time.Date;
        }

        var timelineEnd = time > DateTime.Now ? time.AddSeconds(1) : DateTime.Now;

        if (timelineEnd > _timelineTotalEnd)
        {
            _timelineTotalEnd = timelineEnd;
        }

        if (_timelineTotalEnd <= _timelineTotalStart)
        {
            _timelineTotalEnd = _timelineTotalStart.AddDays(1);
        }
    }

    /// <summary>
    /// Runs from the timer tick once playback passes the end of the current sequence, with the
    /// transition flag already set. It scans day by day from searchTime's date to
    /// MaxForwardArchiveSearchRange later, never past today, and hands the first playable point to
    /// JumpToArchiveTimeAndContinueAsync.
    /// </summary>
    private async Task ContinuePlaybackAcrossDatesAsync(DateTime searchTime)
    {
        var transitionPassedToJump = false;
        var dateChangeVersion = Interlocked.Read(ref _archiveDateChangeVersion);
        try
        {
            StopArchivePlaybackTimer();
            StopArchiveAudio();

            // Nothing can be recorded after now, so playback just pauses.
            if (searchTime > DateTime.Now)
            {
                await PauseArchivePlaybackAsync();
                return;
            }

            var lastSearchDate = searchTime.Date.Add(MaxForwardArchiveSearchRange);
            if (lastSearchDate > DateTime.Today)
                lastSearchDate = DateTime.Today;

            for (var date = searchTime.Date; date <= lastSearchDate; date = date.AddDays(1))
            {
                // Re-checked after every await: leaving the page or a user date change abandons
                // the search without pausing.
                if (!_pageAppeared)
                    return;

                if (dateChangeVersion != Interlocked.Read(ref _archiveDateChangeVersion))
                    return;

                await EnsureArchiveDayLoadedAsync(date);

                if (!_pageAppeared)
                    return;

                if (dateChangeVersion != Interlocked.Read(ref _archiveDateChangeVersion))
                    return;

                var daySequences = GetCachedSequencesForDay(date);
                if (daySequences.Count == 0)
                    continue;

                // Only the first day is searched from searchTime; later days are searched from
                // midnight.
                var daySearchTime = date == searchTime.Date ? searchTime : date.Date;
                // Picks the earliest-starting sequence that still ends after the search point.
                var sequence = daySequences
                    .Where(item => item.RecordEnd > daySearchTime)
                    .OrderBy(item => item.RecordStart)
                    .FirstOrDefault();

                if (sequence is null)
                    continue;

                // Plays from the search point if it lies inside the sequence, else from its start:
                // searching at 10:15 gives 10:15 for a 10:00–11:00 sequence but 10:30 for a
                // 10:30–11:00 one.
                var targetTime = daySearchTime >= sequence.RecordStart && daySearchTime < sequence.RecordEnd
                    ? daySearchTime
                    : sequence.RecordStart;

                await MainThread.InvokeOnMainThreadAsync(() =>
                {
                    ApplyCachedArchiveSequences(targetTime, updateTimelineRange: false);
                });

                // Set before the jump so the finally block below leaves the flag alone; the jump's
                // own finally clears it.
                transitionPassedToJump = true;
                await JumpToArchiveTimeAndContinueAsync(targetTime);
                return;
            }

            // No recording found in the search range, so playback stops.
            await PauseArchivePlaybackAsync();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Any other failure is logged and turns into a pause.
            Console.WriteLine($"[ARCHIVE] Cross-date transition error: {ex}");
            await PauseArchivePlaybackAsync();
        }
        finally
        {
            if (!transitionPassedToJump)
            {
                Interlocked.Exchange(ref _isSequenceTransitionInProgress, 0);
            }
        }
    }

    /// <summary>
    /// Moves playback to targetTime and resumes at the speed captured on entry. The speed is
    /// captured before any await because StartArchivePlaybackTimer overwrites _playbackSpeed. Any
    /// failed step pauses, and the finally always clears the transition flag.
    /// </summary>
    private async Task JumpToArchiveTimeAndContinueAsync(DateTime targetTime)
    {
        var dateChangeVersion = Interlocked.Read(ref _archiveDateChangeVersion);
        var playbackSpeed = _playbackSpeed;
        try
        {
            StopArchivePlaybackTimer();
            StopArchiveAudio();

            SetArchivePlaybackTime(targetTime, true);
            // Restarts the stream at the target while keeping the playing state; the checks below
            // confirm the page and date are still current and a session exists.
            await StartArchiveStreamAtTimeAsync(targetTime, preservePlaybackState: true);

            if (!_pageAppeared)
                return;

            if (dateChangeVersion != Interlocked.Read(ref _archiveDateChangeVersion))
                return;

            if (string.IsNullOrWhiteSpace(_archiveSessionId))
            {
                await PauseArchivePlaybackAsync();
                return;
            }

            // The playing state, audio and local timer are restored only after the server accepts
            // the speed.
            var speedApplied = await ApplyArchiveStreamSpeedAsync(playbackSpeed);
            if (!speedApplied)
            {
                await PauseArchivePlaybackAsync();
                return;
            }

            if (!_pageAppeared)
                return;

            if (dateChangeVersion != Interlocked.Read(ref _archiveDateChangeVersion))
                return;

            _isPlaying = true;
            PlayPauseButton.Text = "\uf04c";
            ResumeArchiveAudio();
            if (_isArchiveLandscape)
            {
                _archiveOverlayMenuService?.Update(GetArchiveOverlayState());
            }
            StartArchivePlaybackTimer(targetTime, playbackSpeed);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ARCHIVE] Transition to next sequence error: {ex}");
            await PauseArchivePlaybackAsync();
        }
        finally
        {
            Interlocked.Exchange(ref _isSequenceTransitionInProgress, 0);
        }
    }

    /// <summary>
    /// Used when Play is requested with no stream ready. It runs the same forward day search as
    /// ContinuePlaybackAcrossDatesAsync, but keyed on the play-request version, which pause and
    /// seek increment. It returns true only if the request is still current and a stream session
    /// was opened.
    /// </summary>
    private async Task<bool> TryPrepareNearestFutureArchiveAsync(long playRequestVersion)
    {
        // Searches from the current playback time, or from midnight of the selected date when none
        // is set.
        var searchTime = _archivePlaybackTime != default ? _archivePlaybackTime : _selectedDate.Date;
        if (searchTime > DateTime.Now)
            return false;

        var lastSearchDate = searchTime.Date.Add(MaxForwardArchiveSearchRange);
        if (lastSearchDate > DateTime.Today)
            lastSearchDate = DateTime.Today;

        try
        {
            for (var date = searchTime.Date; date <= lastSearchDate; date = date.AddDays(1))
            {
                if (!_pageAppeared)
                    return false;

                if (playRequestVersion != Interlocked.Read(ref _archivePlayRequestVersion))
                    return false;

                await EnsureArchiveDayLoadedAsync(date);

                if (!_pageAppeared)
                    return false;

                if (playRequestVersion != Interlocked.Read(ref _archivePlayRequestVersion))
                    return false;

                var daySequences = GetCachedSequencesForDay(date);
                if (daySequences.Count == 0)
                    continue;

                var daySearchTime = date == searchTime.Date ? searchTime : date.Date;
                var sequence = daySequences
                    .Where(item => item.RecordEnd > daySearchTime)
                    .OrderBy(item => item.RecordStart)
                    .FirstOrDefault();

                if (sequence is null)
                    continue;

                var targetTime = daySearchTime >= sequence.RecordStart && daySearchTime < sequence.RecordEnd
                    ? daySearchTime
                    : sequence.RecordStart;

                // Sequences and playback time are applied in one main-thread call so the timeline
                // and label change together.
                await MainThread.InvokeOnMainThreadAsync(() =>
                {
                    ApplyCachedArchiveSequences(targetTime, updateTimelineRange: false);
                    SetArchivePlaybackTime(targetTime, updateTimeline: true);
                });

                // Opens the stream without keeping the playing state; the caller decides whether
                // to play.
                await StartArchiveStreamAtTimeAsync(targetTime, preservePlaybackState: false);

                if (playRequestVersion != Interlocked.Read(ref _archivePlayRequestVersion))
                    return false;

                return !string.IsNullOrWhiteSpace(_archiveSessionId);
            }

            return false;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ARCHIVE] Future archive search error: {ex}");
            return false;
        }
    }

    /// <summary>
    /// Records the desired speed before any check, so the bootstrap path sees the latest request
    /// even when no session exists yet. Calls are serialized by _archiveSpeedLock, shared with the
    /// bootstrap path. A newer call or a session change, found either before or after the server
    /// round trip, makes an older call return false, so only the latest request reports success.
    /// </summary>
    private async Task<bool> ApplyArchiveStreamSpeedAsync(double speed)
    {
        Volatile.Write(ref _desiredArchiveServerSpeed, speed);

        var requestVersion = Interlocked.Increment(ref _archiveSpeedRequestVersion);
        var sessionId = _archiveSessionId;

        // Without a session nothing is sent and the lock is not taken.
        if (string.IsNullOrWhiteSpace(sessionId))
            return false;

        await _archiveSpeedLock.WaitAsync();

        try
        {
            if (requestVersion != Interlocked.Read(ref _archiveSpeedRequestVersion))
                return false;

            if (sessionId != _archiveSessionId)
                return false;

            var ok = await _archiveStreamClient.UpdateArchiveStreamSpeedAsync(
                _server,
                sessionId,
                speed,
                CancellationToken.None);

            // Checked again because another speed request or a stream restart may have happened
            // during the server call.
            if (requestVersion != Interlocked.Read(ref _archiveSpeedRequestVersion))
                return false;

            if (sessionId != _archiveSessionId)
                return false;

            return ok;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ARCHIVE SPEED] Failed to set speed {speed}: {ex}");
            return false;
        }
        finally
        {
            _archiveSpeedLock.Release();
        }
    }
    /// <summary>
    /// Sends a one-off speed for a freshly opened stream under the same lock. It sends only while
    /// the stream version and session are unchanged and no play speed has been requested. It does
    /// not change the desired speed or the speed-request version.
    /// </summary>
    private async Task<bool> ApplyArchiveBootstrapSpeedAsync(
    string sessionId,
    long streamVersion,
    double speed)
    {
        await _archiveSpeedLock.WaitAsync();

        try
        {
            if (streamVersion != Interlocked.Read(ref _streamVersion))
                return false;

            if (sessionId != _archiveSessionId)
                return false;

            // User pressed play while bootstrap speed request was already in-flight.
            if (Volatile.Read(ref _desiredArchiveServerSpeed) != 0)
                return false;

            return await _archiveStreamClient.UpdateArchiveStreamSpeedAsync(
                _server,
                sessionId,
                speed,
                CancellationToken.None);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ARCHIVE BOOTSTRAP] Failed to set speed {speed}: {ex}");
            return false;
        }
        finally
        {
            _archiveSpeedLock.Release();
        }
    }

    /// <summary>
    /// Refreshes cached sequences every 30 seconds on the dispatcher; any earlier timer is stopped
    /// first so the handler is never attached twice.
    /// </summary>
    private void StartArchiveSequencesRefreshTimer()
    {
        StopArchiveSequencesRefreshTimer();

        _archiveSequencesRefreshTimer = Dispatcher.CreateTimer();
        _archiveSequencesRefreshTimer.Interval = TimeSpan.FromSeconds(30);
        _archiveSequencesRefreshTimer.Tick += OnArchiveSequencesRefreshTimerTick;
        _archiveSequencesRefreshTimer.Start();
    }

    /// <summary>
    /// Unsubscribing before dropping the reference lets a stopped timer no longer call the handler.
    /// </summary>
    private void StopArchiveSequencesRefreshTimer()
    {
        if (_archiveSequencesRefreshTimer is null)
            return;

        _archiveSequencesRefreshTimer.Stop();
        _archiveSequencesRefreshTimer.Tick -= OnArchiveSequencesRefreshTimerTick;
        _archiveSequencesRefreshTimer = null;
    }

    /// <summary>
    /// Skips the tick while a previous refresh is still awaiting, or while the archive is loading
    /// or the date is changing.
    /// </summary>
    private async void OnArchiveSequencesRefreshTimerTick(object? sender, EventArgs e)
    {
        if (_isRefreshingArchiveSequences)
            return;

        if (_isLoadingArchive || _isChangingDate)
            return;

        await RefreshArchiveSequencesAsync();
    }

    /// <summary>
    /// Forces a reload of the day around the current playback time, or around now if there is none,
    /// and reapplies sequences without changing the timeline range. Errors are only logged, and the
    /// busy flag is always cleared.
    /// </summary>
    private async Task RefreshArchiveSequencesAsync()
    {
        _isRefreshingArchiveSequences = true;

        try
        {
            var currentTime = _archivePlaybackTime != default ? _archivePlaybackTime : DateTime.Now;

            await EnsureArchiveTimelineWindowLoadedAsync(currentTime, forceCenterDayRefresh: true);
            ApplyCachedArchiveSequences(currentTime, updateTimelineRange: false);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ARCHIVE] Refresh sequences error: {ex}");
        }
        finally
        {
            _isRefreshingArchiveSequences = false;
        }
    }

    private void ShowNoArchiveData()
    {
        ArchiveCameraView.IsVisible = false;
        ArchiveNoDataLabel.IsVisible = true;
    }

    /// <summary>
    /// Shows the unsupported format name after the localized error text.
    /// </summary>
    private void ShowUnsupportedFormat(string format)
    {
        ArchiveCameraView.IsVisible = false;
        ArchiveNoDataLabel.Text = Localizer.GetString("Common_ArchiveFormatError") + ": " + format;
        ArchiveNoDataLabel.IsVisible = true;
    }

    /// <summary>
    /// Besides the playback time, this moves the selected and loaded date to the time's date. It
    /// also recomputes whether that day has cached sequences. Label and timeline updates are posted
    /// to the main thread, so they may land after this method returns.
    /// </summary>
    private void SetArchivePlaybackTime(DateTime time, bool updateTimeline = true)
    {
        _archivePlaybackTime = time;
        _selectedDate = time.Date;
        _loadedDate = time.Date;
        _hasArchiveForSelectedDate = GetCachedSequencesForDay(time.Date).Count > 0;

        MainThread.BeginInvokeOnMainThread(() =>
        {
            CurrentArchiveTimeLabel.Text = FormatArchiveTime(time);

            if (updateTimeline)
            {
                // Moves the timeline marker without raising its change handling and without
                // scrolling it into view.
                Timeline.SetCurrentTimeSilently(time, ensureVisible: false);
            }
        });

        if (_isArchiveLandscape)
        {
            _archiveOverlayMenuService?.Update(GetArchiveOverlayState());
        }
    }

    /// <summary>
    /// Called on every timer tick, but starts a window load only when the playback date differs
    /// from the last one prefetched; the load runs without being awaited.
    /// </summary>
    private void SchedulePlaybackArchivePrefetch(DateTime archiveTime)
    {
        var targetDate = archiveTime.Date;

        if (_lastPlaybackPrefetchDate == targetDate)
            return;

        _lastPlaybackPrefetchDate = targetDate;
        _ = PrefetchPlaybackArchiveWindowAsync(archiveTime);
    }

    private async Task PrefetchPlaybackArchiveWindowAsync(DateTime archiveTime)
    {
        try
        {
            // Loads the timeline window around the time without forcing a refresh of already
            // cached days.
            await EnsureArchiveTimelineWindowLoadedAsync(archiveTime, forceCenterDayRefresh: false);

            if (!_pageAppeared)
                return;

            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                // Checked again on the main thread because the page may have gone while the call
                // was queued.
                if (!_pageAppeared)
                    return;

                ApplyCachedArchiveSequences(archiveTime, updateTimelineRange: false);
            });
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ARCHIVE PLAYBACK PREFETCH] {ex}");
        }
    }
    private DateTime SnapToArchiveSequence(DateTime time)
    {
        return SnapToArchiveSequence(time, _archiveSequences);
    }

    /// <summary>
    /// Returns the time unchanged when it lies inside a sequence (ends included) or when there are
    /// no sequences. Otherwise it snaps to the nearest sequence boundary. With sequences
    /// 10:00–10:30 and 11:00–11:30, 10:40 is 10 minutes from 10:30 and 20 from 11:00, so it snaps
    /// to 10:30. Ties go to a start.
    /// </summary>
    private static DateTime SnapToArchiveSequence(DateTime time, IReadOnlyList<ArchiveSequence> sequences)
    {
        if (sequences == null || sequences.Count == 0)
            return time;

        // Ends count as inside here, as in FindSequenceForTime.
        var inside = sequences.FirstOrDefault(sequence =>
            time >= sequence.RecordStart && time <= sequence.RecordEnd);

        if (inside != null)
            return time;

        var nearest = sequences
            .Select(sequence => new
            {
                Sequence = sequence,
                DistanceToStart = Math.Abs((sequence.RecordStart - time).Ticks),
                DistanceToEnd = Math.Abs((sequence.RecordEnd - time).Ticks)
            })
            .OrderBy(item => Math.Min(item.DistanceToStart, item.DistanceToEnd))
            .First();

        return nearest.DistanceToStart <= nearest.DistanceToEnd
            ? nearest.Sequence.RecordStart
            : nearest.Sequence.RecordEnd;
    }

    /// <summary>
    /// Stores the base time, wall-clock start and speed; each 250 ms tick derives the position from
    /// these, so a late or skipped tick does not shift it.
    /// </summary>
    private void StartArchivePlaybackTimer(DateTime startTime, double speed = 1.0)
    {
        StopArchivePlaybackTimer();

        _playbackBaseTime = startTime;
        _playbackStartedAt = DateTime.Now;
        _playbackSpeed = speed;

        _archivePlaybackTimer = Dispatcher.CreateTimer();
        _archivePlaybackTimer.Interval = TimeSpan.FromMilliseconds(250);
        _archivePlaybackTimer.Tick += OnArchivePlaybackTimerTick;
        _archivePlaybackTimer.Start();
    }

    private void StopArchivePlaybackTimer()
    {
        if (_archivePlaybackTimer is null)
            return;

        _archivePlaybackTimer.Stop();
        _archivePlaybackTimer.Tick -= OnArchivePlaybackTimerTick;
        _archivePlaybackTimer = null;
    }

    /// <summary>
    /// Does nothing while paused or while the timeline is being scrubbed.
    /// </summary>
    private void OnArchivePlaybackTimerTick(object? sender, EventArgs e)
    {
        if (!_isPlaying)
            return;

        if (_isTimelineScrubbing)
            return;

        var realElapsed = DateTime.Now - _playbackStartedAt;

        // E.g. 2 s of real time at speed 4 becomes 8 s of archive time, rounded to the nearest
        // tick.
        var virtualElapsed = TimeSpan.FromTicks(
            (long)Math.Round(
                realElapsed.Ticks * _playbackSpeed,
                MidpointRounding.AwayFromZero));

        var newTime = _playbackBaseTime.Add(virtualElapsed);
        SchedulePlaybackArchivePrefetch(newTime);

        // Reaching the end of the current sequence stops the timer. The compare-exchange lets only
        // one transition start until a transition method resets the flag. With no current
        // sequence, time keeps advancing with no transition.
        if (_currentPlaybackSequence != null && newTime >= _currentPlaybackSequence.RecordEnd)
        {
            StopArchivePlaybackTimer();

            if (Interlocked.CompareExchange(ref _isSequenceTransitionInProgress, 1, 0) == 0)
            {
                _ = ContinuePlaybackAcrossDatesAsync(newTime);
            }

            return;
        }
        // While the user touches the timeline only the label moves, so the stored playback time
        // and timeline marker are left alone.
        if (!Timeline.IsUserInteracting)
            SetArchivePlaybackTime(newTime, updateTimeline: true);
        else
            CurrentArchiveTimeLabel.Text = FormatArchiveTime(newTime);
    }

    /// <summary>
    /// Ends count as inside; with overlapping sequences the earliest-starting one wins.
    /// </summary>
    private ArchiveSequence? FindSequenceForTime(DateTime time)
    {
        return _archiveSequences
            .Where(sequence => time >= sequence.RecordStart && time <= sequence.RecordEnd)
            .OrderBy(sequence => sequence.RecordStart)
            .FirstOrDefault();
    }

    /// <summary>
    /// Finds the next sequence that starts after time and within the selected day, midnight to its
    /// last tick.
    /// </summary>
    private ArchiveSequence? FindNextSequenceAfter(DateTime time)
    {
        var dayStart = _selectedDate.Date;
        var dayEnd = _selectedDate.Date.AddDays(1).AddTicks(-1);

        return _archiveSequences
            .Where(x => x.RecordStart > time)
            .Where(x => x.RecordStart >= dayStart && x.RecordStart <= dayEnd)
            .OrderBy(x => x.RecordStart)
            .FirstOrDefault();
    }

    /// <summary>
    /// Clamps a time into the selected day, from midnight to the last tick before the next
    /// midnight.
    /// </summary>
    private DateTime GetTimelineSafeTime(DateTime time)
    {
        var dayStart = _selectedDate.Date;
        var dayEnd = _selectedDate.Date.AddDays(1).AddTicks(-1);

        if (time < dayStart)
            return dayStart;

        if (time > dayEnd)
            return dayEnd;

        return time;
    }

    /// <summary>
    /// Shifts playback by seconds and resumes it if it was playing or starting. Bumping the
    /// play-request version cancels a pending start. The seek version lets a queued seek that has
    /// been replaced return as soon as it gets the lock. Speed is set and the timer restarted only
    /// when resuming, e.g. a -10 s seek from 10:00:05 into a gap before a 10:00:00 start snaps back
    /// to 10:00:00.
    /// </summary>
    private async Task SeekArchiveAsync(int seconds)
    {
        var resumePlayback = _isPlaying || _isPlaybackStarting;

        var playbackSpeed = _playbackSpeed;

        Interlocked.Increment(ref _archivePlayRequestVersion);
        _isPlaybackStarting = false;

        var requestVersion = Interlocked.Increment(ref _archiveSeekRequestVersion);

        await _archiveSeekLock.WaitAsync();

        try
        {
            if (requestVersion != Interlocked.Read(ref _archiveSeekRequestVersion))
                return;

            if (!_pageAppeared)
                return;

            StopArchivePlaybackTimer();
            StopArchiveAudio();

            var newTime = _archivePlaybackTime.AddSeconds(seconds);
            newTime = SnapToArchiveSequence(newTime);

            SetArchivePlaybackTime(newTime, updateTimeline: true);

            // Keeps the playing state only when playback should resume.
            await StartArchiveStreamAtTimeAsync(newTime, preservePlaybackState: resumePlayback);

            if (requestVersion != Interlocked.Read(ref _archiveSeekRequestVersion))
                return;

            if (!_pageAppeared)
                return;

            if (string.IsNullOrWhiteSpace(_archiveSessionId))
            {
                SetArchivePlayingState(false);
                return;
            }

            if (!resumePlayback)
            {
                SetArchivePlayingState(false);
                return;
            }

            var speedApplied = await ApplyArchiveStreamSpeedAsync(playbackSpeed);

            if (requestVersion != Interlocked.Read(ref _archiveSeekRequestVersion))
                return;

            if (!_pageAppeared)
                return;

            if (!speedApplied)
            {
                SetArchivePlayingState(false);
                return;
            }

            SetArchivePlayingState(true);
            ResumeArchiveAudio();
            StartArchivePlaybackTimer(newTime, playbackSpeed);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ARCHIVE SEEK] Error: {ex}");

            // Resets the play state only when no newer seek has taken over.
            if (requestVersion == Interlocked.Read(ref _archiveSeekRequestVersion))
            {
                SetArchivePlayingState(false);
            }
        }
        finally
        {
            _archiveSeekLock.Release();
        }
    }
    private Android.Views.Surface? GetValidArchiveSurface()
    {
        // A surface that exists but is no longer valid is treated like no surface.
        if (_surface != null && _surface.IsValid)
            return _surface;

        return null;
    }

    private void OnArchiveVideoBorderSizeChanged(object? sender, EventArgs e)
    {
        UpdateArchiveVideoSize();
    }

    /// <summary>
    /// Runs when the first hardware-decoded frame of a stream is shown. If that stream and session
    /// are still current and Play has not been requested (desired speed 0), it sets the server
    /// speed to 0 so the picture holds on that frame. Errors are logged because this handler is
    /// async void.
    /// </summary>
    private async void OnArchiveFirstHardwareFrameRendered(string sessionId, long streamVersion)
    {
        try
        {
            if (streamVersion != Interlocked.Read(ref _streamVersion))
                return;

            if (sessionId != _archiveSessionId)
                return;

            // User already pressed Play before first frame callback.
            if (Volatile.Read(ref _desiredArchiveServerSpeed) != 0)
                return;

            await ApplyArchiveBootstrapSpeedAsync(sessionId, streamVersion, 0.0);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ARCHIVE BOOTSTRAP] Pause error: {ex}");
        }
    }
}
