/*
 * Keeps the archive page's portrait layout, video surface, timeline scrubbing, toolbar buttons and
 * archive-sequence cache in step. Scrubbing is a three-step flow: start pauses playback and bumps
 * a version counter; preview moves the playback time and schedules prefetch; completion waits for
 * that pause, loads nearby days, snaps to a recording and restarts the stream. Any completion
 * whose version has changed since it began stops early. Day and month results share one cache
 * guarded by _archiveSequencesCacheLock. In-flight task dictionaries let concurrent callers for
 * the same day or month share a single request, and each entry is removed when its load finishes.
 */
using Android.Views;
using Android.Media;
using System.Buffers;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using MobileClientV2.Enums;
using MobileClientV2.Models;
using MobileClientV2.Services;
using MobileClientV2.ViewModels;
using Path = System.IO.Path;
using MauiApplication = Microsoft.Maui.Controls.Application;

namespace MobileClientV2.Views;

public partial class ArchivePage : ContentPage
{
    /// <summary>
    /// Returns the page to its non-landscape layout. It clears zoom, the overlay menu and the
    /// landscape flag, shows the navigation bars and control panel, and puts the video border back
    /// into row 0 with a single-row span and rounded corners.
    /// </summary>
    private void ForceArchivePageNormalMode()
    {
        ResetArchiveVideoZoom();
        _archiveOverlayMenuService?.Hide();

        _isArchiveLandscape = false;
        UpdateArchiveVideoTouchCaptureMode(true);

        Shell.SetNavBarIsVisible(this, true);
        NavigationPage.SetHasNavigationBar(this, true);

        ArchiveControlPanel.IsVisible = true;

        Grid.SetRow(ArchiveVideoBorder, 0);
        Grid.SetRowSpan(ArchiveVideoBorder, 1);

        // A request of -1 removes any explicit size left over from landscape. These resets must
        // come before ApplyArchivePortraitVideoSize below so that the portrait sizing is not
        // overwritten.
        ArchiveVideoBorder.WidthRequest = -1;
        ArchiveVideoBorder.HeightRequest = -1;
        ArchiveVideoContainer.WidthRequest = -1;
        ArchiveVideoContainer.HeightRequest = -1;
        ArchiveCameraView.WidthRequest = -1;
        ArchiveCameraView.HeightRequest = -1;

        ArchiveVideoBorder.Margin = new Thickness(12, 16, 12, 0);
        ArchiveVideoBorder.Padding = 0;
        ArchiveVideoBorder.StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle
        {
            CornerRadius = 18
        };

        ArchiveCameraView.SetFillMode(false);
        ApplyArchivePortraitVideoSize();

        // Only invalidate, do not call Arrange() directly.
        ArchiveContentGrid.InvalidateMeasure();
        ArchiveVideoBorder.InvalidateMeasure();
        ArchiveVideoContainer.InvalidateMeasure();
        ArchiveCameraView.InvalidateMeasure();
        // Enable swipe gestures again after entering portrait mode
        MainActivity.Instance?.EnableFlyoutSwipe();

        MainActivity.Instance?.RestoreNormalMode();
    }

    /// <summary>
    /// Applies portrait mode at once, then repeats the sizing and redraw 250 ms later, once the
    /// page has a measured size.
    /// </summary>
    private void ForcePortraitArchiveAfterLock()
    {
        ForceArchivePageNormalMode();

        Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(250), () =>
        {
            // Skips the delayed pass if the page has disappeared, has gone back to landscape, or
            // has no size yet, since sizing against a zero width or height is meaningless.
            if (!_pageAppeared || _isArchiveLandscape || Width <= 0 || Height <= 0)
            {
                return;
            }

            ApplyArchivePortraitVideoSize();
            ArchiveContentGrid.InvalidateMeasure();
            ArchiveVideoBorder.InvalidateMeasure();
            ArchiveVideoContainer.InvalidateMeasure();
            ArchiveCameraView.InvalidateMeasure();
            RedrawArchiveLastFrame();
        });
    }

    private void SubscribeArchiveSurface()
    {
        // Removing the handler before adding it keeps exactly one subscription, however many times
        // this runs.
        ArchiveCameraView.SurfaceReady -= OnArchiveSurfaceReady;
        ArchiveCameraView.SurfaceReady += OnArchiveSurfaceReady;
    }

    /// <summary>
    /// Stores the new surface for the decoder. If a start was deferred until the surface existed,
    /// the flag is cleared first so the start runs once. The decoder starts only if both the
    /// decoder and the playback token source still exist, using the current stream version.
    /// </summary>
    private void OnArchiveSurfaceReady(Surface surface)
    {
        _surface = surface;

        if (_startAfterSurfaceReady)
        {
            _startAfterSurfaceReady = false;

            if (_decoder != null && _playbackCts != null)
            {
                StartArchiveDecoder(_decoder, _streamVersion);
            }
        }
    }

    private async Task ResetArchiveSurfaceAsync()
    {
        // Re-entry is refused while a reset is running. A second call returns immediately instead
        // of queueing.
        if (_isResettingSurface)
        {
            return;
        }

        // The version is captured here and compared after each await below. If it no longer
        // matches, the method stops without making the view visible again.
        int version = ++_surfaceResetVersion;
        _isResettingSurface = true;

        try
        {
            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                if (version != _surfaceResetVersion)
                {
                    return;
                }

                // Hidden and input-transparent while the view is recreated, so no touch reaches a
                // view that is being replaced. Both flags are restored only after recreation and
                // sizing.
                ArchiveCameraView.IsVisible = false;
                ArchiveCameraView.InputTransparent = true;

                // clearFrame false keeps the last frame on screen during the reset.
                StopArchiveStream(clearFrame: false);
                await RecreateArchiveCameraViewAsync();

                ResetArchiveVideoZoom();

                if (version != _surfaceResetVersion)
                {
                    return;
                }

                ApplyArchivePortraitVideoSize();

                ArchiveCameraView.IsVisible = true;
                ArchiveCameraView.InputTransparent = false; // Re-enable touches after recreation is complete.

                ArchiveCameraView.InvalidateMeasure();
                ArchiveVideoContainer.InvalidateMeasure();
                ArchiveVideoBorder.InvalidateMeasure();
                ArchiveContentGrid.InvalidateMeasure();
            });
        }
        finally
        {
            // Cleared in finally so a failed recreation does not block every later reset.
            _isResettingSurface = false;
        }
    }

    private async Task RestoreArchiveVideoAsync()
    {
        // Cancelling the previous token makes its pending Task.Delay throw
        // OperationCanceledException. Only the newest restore continues past the delay.
        _restoreArchiveCts?.Cancel();
        _restoreArchiveCts = new CancellationTokenSource();
        CancellationToken token = _restoreArchiveCts.Token;

        await Task.Delay(250, token);

        if (!_pageAppeared)
        {
            return;
        }

        // Restarts at the stored playback time. Playback resumes only if it was running before the
        // app paused; otherwise the stream stays at that position.
        if (_hasArchiveForSelectedDate && _archiveSequences.Count > 0)
        {
            await StartArchiveStreamAtTimeAsync(_archivePlaybackTime);

            if (_wasPlayingBeforeAppPause)
            {
                await PlayArchivePlaybackAsync();
            }
        }
        else
        {
            ShowNoArchiveData();
        }
    }

    private void OnTimelineScrubStarted(object? sender, EventArgs e)
    {
        // Scrubbing is ignored while a date change or archive load is in progress.
        if (_isChangingDate || _isLoadingArchive)
        {
            return;
        }

        // Bumping the version invalidates any scrub completion still awaiting. That completion
        // compares its captured version and returns instead of seeking.
        Interlocked.Increment(ref _timelineScrubVersion);
        _isTimelineScrubbing = true;
        // A playback that is still starting counts as playing, so it resumes after the scrub too.
        _resumePlaybackAfterTimelineScrub = _isPlaying || _isPlaybackStarting;
        _timelineScrubPreviewTime = Timeline.CurrentTime;
        // The pause task is kept so that scrub completion can await it before seeking.
        _timelinePauseTask = PauseArchiveForTimelineScrubAsync();
    }

    /// <summary>
    /// Swallows cancellation and logs other errors, so awaiting _timelinePauseTask in scrub
    /// completion never rethrows a pause failure.
    /// </summary>
    private async Task PauseArchiveForTimelineScrubAsync()
    {
        try
        {
            await PauseArchivePlaybackAsync();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ARCHIVE TIMELINE] Pause error: {ex}");
        }
    }

    private void OnTimelineCenterTimePreviewChanged(object? sender, DateTime time)
    {
        if (!_isTimelineScrubbing)
        {
            return;
        }

        // Preview only moves the displayed time and the selected date and schedules prefetch. No
        // seek happens until the scrub completes.
        _timelineScrubPreviewTime = time;
        _selectedDate = time.Date;
        SetArchivePlaybackTime(time);
        ScheduleArchiveTimelinePrefetch(time);
    }

    private async void OnTimelineScrubCompleted(object? sender, DateTime time)
    {
        if (!_isTimelineScrubbing)
        {
            return;
        }

        // The version and resume flag are captured before the first await, because a new scrub
        // start can change both meanwhile.
        var scrubVersion = Interlocked.Read(ref _timelineScrubVersion);
        var resumePlayback = _resumePlaybackAfterTimelineScrub;
        _timelineScrubPreviewTime = time;

        try
        {
            await _timelinePauseTask;

            if (scrubVersion != Interlocked.Read(ref _timelineScrubVersion) || !_pageAppeared)
            {
                return;
            }

            // Loads the day window around the release point, so the cache holds neighbouring days
            // before sequences are looked up.
            await EnsureArchiveTimelineWindowLoadedAsync(time);

            if (scrubVersion != Interlocked.Read(ref _timelineScrubVersion))
            {
                return;
            }

            ApplyCachedArchiveSequences(time);
            // Looks from the start of the previous day to the end of the next day. If nothing is
            // cached there, the time is still set and the empty state is shown.
            var nearbySequences = GetCachedSequencesAround(time);

            if (nearbySequences.Count == 0)
            {
                SetArchivePlaybackTime(time, true);
                ShowNoArchiveData();
                return;
            }

            // The target may differ from the release time, so the selected and loaded dates follow
            // the snapped time rather than the raw one. For example, a release just before
            // midnight can snap into the next day.
            var targetTime = SnapToArchiveSequence(time, nearbySequences);
            _selectedDate = targetTime.Date;
            _loadedDate = targetTime.Date;
            _hasArchiveForSelectedDate = GetCachedSequencesForDay(targetTime.Date).Count > 0;

            SetArchivePlaybackTime(targetTime, true);
            await StartArchiveStreamAtTimeAsync(targetTime);

            if (scrubVersion != Interlocked.Read(ref _timelineScrubVersion))
            {
                return;
            }

            if (resumePlayback && !string.IsNullOrWhiteSpace(_archiveSessionId))
            {
                await PlayArchivePlaybackAsync();
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ARCHIVE TIMELINE] Seek error: {ex}");
            ShowNoArchiveData();
        }
        finally
        {
            // Scrub state is cleared only if no newer scrub has started. Otherwise this would wipe
            // the state that the newer scrub just set.
            if (scrubVersion == Interlocked.Read(ref _timelineScrubVersion))
            {
                _isTimelineScrubbing = false;
                _resumePlaybackAfterTimelineScrub = false;
                _timelinePauseTask = Task.CompletedTask;
            }
        }
    }

    private async void OnCalendarClicked(object? sender, EventArgs e)
    {
        // Uses the playback time of day when one has been set. Otherwise it falls back to the
        // timeline position. Either way it is combined with the selected date to seed the picker.
        var timelineTime = _archivePlaybackTime == default
            ? Timeline.CurrentTime.TimeOfDay
            : _archivePlaybackTime.TimeOfDay;
        var previousTime = _selectedDate.Date.Add(timelineTime);
        var hadArchive = _hasArchiveForSelectedDate && _archiveSequences.Count > 0;
        var wasPlaying = _isPlaying;

        // The stream stops and the view is hidden while the picker is open; clearFrame false keeps
        // the last frame.
        StopArchiveStream(clearFrame: false);
        ArchiveCameraView.IsVisible = false;

        try
        {
            var selected = await ArchiveDateTimePickerPopup.ShowForArchiveAsync(previousTime);

            // No value means the picker was cancelled. The previous time is restored, and the
            // stream and playback are restarted only if they existed before.
            if (!selected.HasValue)
            {
                SetArchivePlaybackTime(previousTime, true);

                if (hadArchive)
                {
                    await StartArchiveStreamAtTimeAsync(previousTime);

                    if (wasPlaying)
                    {
                        await PlayArchivePlaybackAsync();
                    }
                }
                else
                {
                    ShowNoArchiveData();
                }

                return;
            }

            await ChangeDateAsync(
                selected.Value.Date,
                selected.Value,
                ArchiveDateNavigationDirection.None,
                false);
        }
        finally
        {
            // Runs on every path. It hides the video area whenever the resulting date has no
            // sequences, including after a failed date change.
            if (!_hasArchiveForSelectedDate || _archiveSequences.Count == 0)
            {
                ArchiveCameraView.IsVisible = false;
            }
        }
    }

    private async void OnArchiveSpeedClicked(object? sender, TappedEventArgs e)
    {
        await ShowArchiveSpeedActionSheetAsync();
    }

    private async void OnPlayPauseClicked(object? sender, EventArgs e)
    {
        // Pauses while playback is still starting as well, so a second tap during start-up cancels
        // it instead of starting twice.
        if (_isPlaying || _isPlaybackStarting)
        {
            await PauseArchivePlaybackAsync();
            return;
        }

        await PlayArchivePlaybackAsync();
    }

    private async void OnBack10SecondsClicked(object? sender, EventArgs e)
    {
        await SeekArchiveAsync(-_archiveSeekStepSeconds);
    }

    private async void OnForward10SecondsClicked(object? sender, EventArgs e)
    {
        await SeekArchiveAsync(_archiveSeekStepSeconds);
    }

    private async void OnArchiveMoreClicked(object? sender, EventArgs e)
    {
        var saveFrame = Localizer.GetString("ArchivePage_SaveCurrentFrame");
        var exportVideo = Localizer.GetString("ArchivePage_ExportVideo");

        var action = await DisplayActionSheet(
            Localizer.GetString("ArchivePage_ActionsTitle"),
            Localizer.GetString("Common_Cancel"),
            null,
            saveFrame,
            exportVideo);

        // The chosen entry is compared with the same localized strings passed in. Cancel or
        // dismissal matches neither, so nothing happens.
        if (action == saveFrame)
        {
            await SaveCurrentArchiveFrameAsync();
        }
        else if (action == exportVideo)
        {
            await ExportArchiveAsync();
        }
    }

    private void OnArchiveAudioClicked(object? sender, EventArgs e)
    {
        _isArchiveAudioEnabled = !_isArchiveAudioEnabled;

        // Audio already queued is flushed when muting, so buffered sound does not keep playing.
        if (!_isArchiveAudioEnabled)
        {
            FlushArchiveAudio();
        }

        // The overlay menu is refreshed only in landscape; the regular audio button is updated in
        // both modes.
        if (_isArchiveLandscape)
        {
            _archiveOverlayMenuService?.Update(GetArchiveOverlayState());
        }

        UpdateArchiveAudioButton();
    }

    private async Task<IReadOnlyCollection<DateTime>> LoadArchiveCalendarMonthAsync(
        DateTime month,
        CancellationToken cancellationToken)
    {
        // WaitAsync cancels only this caller's wait. The shared month load keeps running and still
        // fills the cache for other callers.
        var loadTask = EnsureArchiveCalendarMonthLoadedAsync(month);

        return await loadTask.WaitAsync(cancellationToken);
    }

    private Task<IReadOnlyCollection<DateTime>> EnsureArchiveCalendarMonthLoadedAsync(DateTime month)
    {
        // Any date in the month maps to the first of that month, so all days of a month share one
        // cache key.
        var monthStart = new DateTime(month.Year, month.Month, 1);

        lock (_archiveSequencesCacheLock)
        {
            if (_archiveDatesByMonth.TryGetValue(monthStart, out var datesWithArchive))
            {
                // A cached month returns an already completed task, and an in-flight month returns
                // the same task. Concurrent pickers therefore cause a single range request.
                return Task.FromResult(datesWithArchive);
            }

            if (_archiveCalendarMonthLoadTasks.TryGetValue(monthStart, out var existingTask))
            {
                return existingTask;
            }

            var loadTask = LoadArchiveCalendarMonthCoreAsync(monthStart);
            _archiveCalendarMonthLoadTasks[monthStart] = loadTask;

            return loadTask;
        }
    }

    private async Task<IReadOnlyCollection<DateTime>> LoadArchiveCalendarMonthCoreAsync(DateTime monthStart)
    {
        try
        {
            var monthEnd = monthStart.AddMonths(1);
            var requestEnd = monthEnd;
            var requestStart = monthStart;
            // The request start moves forward to the camera's archive start date when that is
            // later. For example, if the archive starts on the 10th, the request covers the 10th
            // to the first of the next month. If the archive starts after the month ends, no
            // request is made and the list is empty.
            var cameraArchiveStart = NormalizeArchiveBoundary(_camera.ArchiveStart);

            if (cameraArchiveStart != default && cameraArchiveStart.Date > requestStart)
            {
                requestStart = cameraArchiveStart.Date;
            }

            var sequences = requestStart < requestEnd
                ? await _httpApiService.GetArchiveSequencesRangeAsync(
                    _server,
                    _camera.CameraID,
                    requestStart,
                    requestEnd)
                : new List<ArchiveSequence>();

            var validSequences = sequences
                .Where(sequence => sequence.RecordEnd > sequence.RecordStart)
                .OrderBy(sequence => sequence.RecordStart)
                .ToList();

            var datesWithArchive = new List<DateTime>();
            var sequencesByDay = new Dictionary<DateTime, List<ArchiveSequence>>();

            // Every day of the month gets a cache entry, including empty ones, so days with no
            // recordings are cached as empty. A recording from 23:30 to 00:30 passes the overlap
            // test for both days and is stored under each.
            for (var day = monthStart; day < monthEnd; day = day.AddDays(1))
            {
                var dayEnd = day.AddDays(1);
                var daySequences = validSequences
                    .Where(sequence => sequence.RecordEnd > day && sequence.RecordStart < dayEnd)
                    .OrderBy(sequence => sequence.RecordStart)
                    .ToList();

                sequencesByDay[day] = daySequences;

                if (daySequences.Count > 0)
                {
                    datesWithArchive.Add(day);
                }
            }

            lock (_archiveSequencesCacheLock)
            {
                foreach (var pair in sequencesByDay)
                {
                    _archiveSequencesByDate[pair.Key] = pair.Value;
                }

                _archiveDatesByMonth[monthStart] = datesWithArchive;
            }

            return datesWithArchive;
        }
        catch (Exception ex)
        {
            Console.WriteLine(
                $"[ARCHIVE CALENDAR] " +
                $"Month {monthStart:yyyy-MM} " +
                $"loading failed: {ex}");

            // On failure an empty result is returned but nothing is cached, so the next call for
            // the month retries.
            return Array.Empty<DateTime>();
        }
        finally
        {
            lock (_archiveSequencesCacheLock)
            {
                // The in-flight entry is removed on every outcome, so a finished or failed load is
                // never handed out as pending.
                _archiveCalendarMonthLoadTasks.Remove(monthStart);
            }
        }
    }

    private Task<List<ArchiveSequence>> EnsureArchiveDayLoadedAsync(DateTime date, bool forceRefresh = false)
    {
        var day = date.Date;

        lock (_archiveSequencesCacheLock)
        {
            // forceRefresh bypasses the cached list but still joins a load already in flight for
            // that day.
            if (!forceRefresh && _archiveSequencesByDate.TryGetValue(day, out var sequences))
            {
                return Task.FromResult(sequences);
            }

            if (_archiveSequenceLoadTasks.TryGetValue(day, out var existingTask))
            {
                return existingTask;
            }

            var loadTask = LoadArchiveDayCoreAsync(day);
            _archiveSequenceLoadTasks[day] = loadTask;

            return loadTask;
        }
    }

    private async Task<List<ArchiveSequence>> LoadArchiveDayCoreAsync(DateTime day)
    {
        try
        {
            var sequences = await _httpApiService.GetArchiveSequencesAsync(
                _server,
                _camera.CameraID,
                day);

            // A null response counts as empty. Sequences whose end is not after their start are
            // dropped, and the rest are sorted by start.
            var validSequences = (sequences ?? new List<ArchiveSequence>())
                .Where(sequence => sequence.RecordEnd > sequence.RecordStart)
                .OrderBy(sequence => sequence.RecordStart)
                .ToList();

            lock (_archiveSequencesCacheLock)
            {
                _archiveSequencesByDate[day] = validSequences;

                var monthStart = new DateTime(day.Year, day.Month, 1);

                // The month's date list is patched only if that month is already cached. The day
                // is added or removed depending on whether it now has sequences.
                if (_archiveDatesByMonth.TryGetValue(
                    monthStart,
                    out var cachedDates))
                {
                    var updatedDates =
                        cachedDates.ToHashSet();

                    if (validSequences.Count > 0)
                    {
                        updatedDates.Add(day.Date);
                    }
                    else
                    {
                        updatedDates.Remove(day.Date);
                    }

                    _archiveDatesByMonth[monthStart] =
                        updatedDates
                            .OrderBy(date => date)
                            .ToArray();
                }
            }

            return validSequences;
        }
        catch (Exception ex)
        {
            Console.WriteLine(
                $"[ARCHIVE CACHE] " +
                $"Loading {day:yyyy-MM-dd} failed: {ex}");

            var empty = new List<ArchiveSequence>();

            lock (_archiveSequencesCacheLock)
            {
                // A failed day is cached as empty. Later calls return that empty list without
                // retrying unless forceRefresh is set.
                _archiveSequencesByDate[day] = empty;
            }

            return empty;
        }
        finally
        {
            lock (_archiveSequencesCacheLock)
            {
                _archiveSequenceLoadTasks.Remove(day);
            }
        }
    }

    private async Task EnsureArchiveTimelineWindowLoadedAsync(
        DateTime centerTime,
        bool forceCenterDayRefresh = false)
    {
        var tasks = new List<Task<List<ArchiveSequence>>>();

        // Loads 2 × radius + 1 days. With a radius of 1 and a centre on day D, that is D-1, D and
        // D+1. Only the centre day can be forced to refresh.
        for (var offset = -ArchiveTimelinePreloadRadiusDays;
             offset <= ArchiveTimelinePreloadRadiusDays;
             offset++)
        {
            var day = centerTime.Date.AddDays(offset);
            tasks.Add(EnsureArchiveDayLoadedAsync(
                day,
                forceCenterDayRefresh && offset == 0));
        }

        await Task.WhenAll(tasks);
    }

    private List<ArchiveSequence> GetCachedArchiveSequencesSnapshot()
    {
        lock (_archiveSequencesCacheLock)
        {
            // Sequences crossing midnight sit in two day lists. Grouping by start, end and disk
            // keeps one copy of each before sorting.
            return _archiveSequencesByDate.Values
                .SelectMany(sequences => sequences)
                .Where(sequence => sequence.RecordEnd > sequence.RecordStart)
                .GroupBy(sequence => new
                {
                    sequence.RecordStart,
                    sequence.RecordEnd,
                    sequence.DiskID
                })
                .Select(group => group.First())
                .OrderBy(sequence => sequence.RecordStart)
                .ToList();
        }
    }

    private List<ArchiveSequence> GetCachedSequencesForDay(DateTime date)
    {
        var dayStart = date.Date;
        var dayEnd = dayStart.AddDays(1);

        // Works on the full snapshot, so a sequence loaded only under the previous day still
        // counts if it runs past midnight into this day.
        return GetCachedArchiveSequencesSnapshot()
            .Where(sequence => sequence.RecordEnd > dayStart && sequence.RecordStart < dayEnd)
            .OrderBy(sequence => sequence.RecordStart)
            .ToList();
    }

    private List<ArchiveSequence> GetCachedSequencesAround(DateTime time)
    {
        // For any time on day D, the range is from the start of D-1 up to the start of D+2,
        // covering three whole days.
        var rangeStart = time.Date.AddDays(-1);
        var rangeEnd = time.Date.AddDays(2);

        return GetCachedArchiveSequencesSnapshot()
            .Where(sequence => sequence.RecordEnd > rangeStart && sequence.RecordStart < rangeEnd)
            .OrderBy(sequence => sequence.RecordStart)
            .ToList();
    }
}
