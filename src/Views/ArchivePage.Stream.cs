/*
 * Runs archive playback for one camera. A date change loads cached sequences onto the timeline and
 * then fetches the surrounding window. Starting a stream opens a server session and splits it with
 * ArchiveDemuxer into a video stream and PCM audio frames. Video is decoded either as MJPEG
 * bitmaps or by the H.264/H.265 decoders onto a surface. Counters such as _streamVersion,
 * _archiveDateChangeVersion and _archivePlayRequestVersion are bumped by each new request, and
 * every async step checks the value it captured so that stale work quits. A single AudioTrack,
 * guarded by _archiveAudioLock, plays only at 1x speed.
 */
using Android.Graphics;
using Android.Media;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Storage;
using MobileClientV2.Enums;
using MobileClientV2.Graphics.Common;
using MobileClientV2.Graphics.H264;
using MobileClientV2.Graphics.H265;
using MobileClientV2.Graphics.MJPEG;
using MobileClientV2.Models;
using MobileClientV2.Models.CSPE;
using MobileClientV2.ViewModels;
using CommunityToolkit.Maui;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace MobileClientV2.Views;

public partial class ArchivePage
{
    /// <summary>
    /// Replaces the timeline's sequences with a fresh cache snapshot and marks the day of
    /// centerTime as both selected and loaded. The prefetch path passes updateTimelineRange false
    /// so the user's current viewport is not moved. ChangeDateAsync passes true to recenter the
    /// range.
    /// </summary>
    private void ApplyCachedArchiveSequences(DateTime centerTime, bool updateTimelineRange = false)
    {
        _archiveSequences = GetCachedArchiveSequencesSnapshot();
        _selectedDate = centerTime.Date;
        _loadedDate = centerTime.Date;
        // Only sequences cached for that exact day count, so recordings on neighbouring days in
        // the loaded window do not mark the selected date as having archive.
        _hasArchiveForSelectedDate = GetCachedSequencesForDay(centerTime.Date).Count > 0;

        if (updateTimelineRange)
        {
            EnsureTimelineBoundsInclude(centerTime);
            var visibleDuration = Timeline.VisibleDuration;
            // A non-positive or over-24-hour visible span falls back to 8 hours. For example, 30
            // hours becomes 8 hours, while 2 hours is kept.
            if (visibleDuration <= TimeSpan.Zero || visibleDuration > TimeSpan.FromHours(24))
            {
                visibleDuration = TimeSpan.FromHours(8);
            }

            Timeline.SetRange(
                _timelineTotalStart,
                _timelineTotalEnd,
                centerTime,
                visibleDuration);
        }

        Timeline.SetSequences(_archiveSequences);

        // The overlay menu exists only in landscape, so its state is refreshed only there.
        if (_isArchiveLandscape)
        {
            _archiveOverlayMenuService?.Update(GetArchiveOverlayState());
        }
    }

    /// <summary>
    /// Each call cancels and replaces the previous prefetch, so only the most recent center time
    /// finishes loading. Cancel or Dispose on an already disposed source throws, which is why both
    /// are wrapped and the errors ignored.
    /// </summary>
    private void ScheduleArchiveTimelinePrefetch(DateTime centerTime)
    {
        try 
        {
            _timelinePrefetchCts?.Cancel();
            _timelinePrefetchCts?.Dispose();
        } 
        catch { }

        var cts = new CancellationTokenSource();
        _timelinePrefetchCts = cts;
        
        // The task is not awaited; PrefetchArchiveTimelineWindowAsync catches its own exceptions.
        _ = PrefetchArchiveTimelineWindowAsync(centerTime, cts.Token);
    }

    private async Task PrefetchArchiveTimelineWindowAsync(DateTime centerTime, CancellationToken token)
    {
        try 
        {
            // Small delay to let future seeks cancel this operation via ScheduleArchiveTimelinePrefetch
            await Task.Delay(180, token);
            
            // Load the window in the background without blocking the UI.
            await EnsureArchiveTimelineWindowLoadedAsync(centerTime, forceCenterDayRefresh: false);
            // The window load call takes no token, so a cancel that arrives during it is noticed
            // only here, after it returns, and the UI update is then skipped.
            token.ThrowIfCancellationRequested();
            
            // Also stops here if the page was closed while the load was running.
            if (!_pageAppeared) return;
            
            // Re-apply to update UI with the newly loaded data
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                // Checked again on the UI thread because a cancel or page closure can happen
                // between dispatching and running this delegate.
                if (token.IsCancellationRequested || !_pageAppeared) return;
                ApplyCachedArchiveSequences(centerTime, updateTimelineRange: false);
            });
        }
        catch (OperationCanceledException) 
        {
            // Seek was moved or page was closed, ignore.
        }
        catch (Exception exception)
        {
            // Nothing awaits this task, so errors are only logged.
            System.Console.WriteLine($"[ARCHIVE PREFETCH] Error: {exception}");
        }
    }
    /// <summary>
    /// Switches the archive to a new day. Bumping the play-request version first makes any
    /// PlayArchivePlaybackAsync in flight give up. The captured date-change version lets every
    /// later await detect that a newer call has taken over, in which case this call returns without
    /// touching the UI. The steps are: tear down the current stream, show the cached timeline and a
    /// no-data placeholder at once, load the window, choose a start time, open the stream, then
    /// resume playback if asked.
    /// </summary>
    private async Task ChangeDateAsync(
        DateTime date,
        DateTime? requestedTime = null,
        ArchiveDateNavigationDirection navigationDirection = ArchiveDateNavigationDirection.None,
        bool resumePlayback = false)
    {
        Interlocked.Increment(ref _archivePlayRequestVersion);
        var targetDate = date.Date;
        var version = Interlocked.Increment(ref _archiveDateChangeVersion);

        // Both flags are cleared in the finally block only by the latest call, so overlapping
        // calls keep them set until the newest one ends.
        _isChangingDate = true;
        _isLoadingArchive = true;

        try
        {
            StopArchiveStream();
            ResetArchiveVideoZoom();
            ArchiveCameraView.ClearFrame();
            ArchiveCameraView.IsVisible = false;

            // A requested time is used only when it falls on the target day. Otherwise today
            // centers on now and any other day centers on 12:00 of that day.
            var requestedCenter = requestedTime?.Date == targetDate
                ? requestedTime.Value
                : targetDate == DateTime.Today
                    ? DateTime.Now
                    : targetDate.AddHours(12);

            _selectedDate = targetDate;
            _loadedDate = targetDate;
            _currentPlaybackSequence = null;
            EnsureTimelineBoundsInclude(requestedCenter);

            var visibleDuration = Timeline.VisibleDuration;
            if (visibleDuration <= TimeSpan.Zero || visibleDuration > TimeSpan.FromHours(24))
            {
                visibleDuration = TimeSpan.FromHours(8);
            }

            Timeline.SetRange(
                _timelineTotalStart,
                _timelineTotalEnd,
                requestedCenter,
                visibleDuration);

            // Shows whatever is already cached so the timeline is not empty while the window
            // loads.
            Timeline.SetSequences(GetCachedArchiveSequencesSnapshot());
            SetArchivePlaybackTime(requestedCenter, updateTimeline: true);
            // The placeholder stays up until StartArchiveStreamAtTimeAsync makes the video view
            // visible.
            ShowNoArchiveData();

            await EnsureArchiveTimelineWindowLoadedAsync(requestedCenter, forceCenterDayRefresh: false);

            // A newer date change started during the load, so its state must not be overwritten.
            if (version != Interlocked.Read(ref _archiveDateChangeVersion))
                return;

            if (!_pageAppeared)
                return;

            ApplyCachedArchiveSequences(requestedCenter, updateTimelineRange: true);

            // The cache has just been refreshed, so the day's sequences are read again here rather
            // than reusing the earlier snapshot.
            var selectedDaySequences = GetCachedSequencesForDay(targetDate);
            _hasArchiveForSelectedDate = selectedDaySequences.Count > 0;

            if (!_hasArchiveForSelectedDate)
            {
                SetArchivePlaybackTime(requestedCenter, updateTimeline: true);
                ShowNoArchiveData();
                return;
            }

            DateTime initialTime;

            // An explicit time is snapped onto a recording. Forward navigation starts at the first
            // entry of the day's list. Backward or no navigation starts near the day's latest
            // recording.
            if (requestedTime.HasValue)
            {
                initialTime = SnapToArchiveSequence(requestedCenter, selectedDaySequences);
            }
            else if (navigationDirection == ArchiveDateNavigationDirection.Next)
            {
                initialTime = selectedDaySequences[0].RecordStart;
            }
            else
            {
                var targetTime = targetDate == DateTime.Today
                    ? DateTime.Now
                    : targetDate.AddDays(1).AddTicks(-1);

                initialTime = GetInitialArchiveTime(targetTime, selectedDaySequences);
            }

            SetArchivePlaybackTime(initialTime, updateTimeline: true);

            await StartArchiveStreamAtTimeAsync(initialTime);

            // Opening the stream awaits the server, so the version is checked again before
            // starting playback.
            if (version != Interlocked.Read(ref _archiveDateChangeVersion))
                return;

            // Playback resumes only if a session was actually opened; a failed start leaves
            // _archiveSessionId empty.
            if (resumePlayback && !string.IsNullOrWhiteSpace(_archiveSessionId))
            {
                await PlayArchivePlaybackAsync();
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            System.Console.WriteLine($"[ARCHIVE] Date loading error: {exception}");

            // Only the current call may show the no-data state, so a stale failure cannot hide a
            // newer stream.
            if (version == Interlocked.Read(ref _archiveDateChangeVersion))
            {
                ShowNoArchiveData();
            }
        }
        finally
        {
            if (version == Interlocked.Read(ref _archiveDateChangeVersion))
            {
                _isChangingDate = false;
                _isLoadingArchive = false;
                if (navigationDirection != ArchiveDateNavigationDirection.None)
                {
                    // The resume request belongs to the navigation that just finished, so it is
                    // cleared once that navigation completes.
                    _resumePlaybackAfterDateNavigation = false;
                }
            }
        }
    }

    /// <summary>
    /// Among sequences that started at or before targetTime, takes the one that ends latest. If
    /// targetTime lies inside any started sequence, it also lies inside that one. Inside a
    /// sequence, the result is InitialArchiveOffset before targetTime, clamped to the sequence
    /// start. For a recording from 10:00 to 10:30 and a target of 10:20, the result is 10:20 minus
    /// the offset. A target of 10:00:02 with an offset above two seconds gives 10:00.
    /// </summary>
    private static DateTime GetInitialArchiveTime(
    DateTime targetTime,
    IReadOnlyList<ArchiveSequence> sequences)
    {
        if (sequences == null || sequences.Count == 0)
            return targetTime;

        var sequence = sequences
            .Where(x => x.RecordStart <= targetTime)
            .OrderByDescending(x => x.RecordEnd)
            .FirstOrDefault();

        // Every sequence starts after targetTime, so the target is returned unchanged.
        if (sequence == null)
            return targetTime;

        if (targetTime >= sequence.RecordStart && targetTime <= sequence.RecordEnd)
        {
            var timeFromPosition = targetTime - InitialArchiveOffset;
            return timeFromPosition < sequence.RecordStart
                ? sequence.RecordStart
                : timeFromPosition;
        }

        // Here targetTime lies in a gap after the chosen sequence, so playback starts the offset
        // before that sequence's end, clamped to its start.
        var nearestEnd = sequence.RecordEnd - InitialArchiveOffset;

        return nearestEnd < sequence.RecordStart
            ? sequence.RecordStart
            : nearestEnd;
    }

    /// <summary>
    /// Day.month.year order with a 24-hour clock.
    /// </summary>
    private static string FormatArchiveTime(DateTime time)
    {
        return $"{time:dd.MM.yyyy HH:mm:ss}";
    }
    
    /// <summary>
    /// Opens a fresh server session at localTime and wires it for playback. The previous stream is
    /// torn down first. A new stream version is taken after StopArchiveStream has bumped it, so any
    /// later stop or start makes this call stale. The returned stream goes through ArchiveDemuxer:
    /// PCM frames go to the audio path, and its VideoStream feeds a FrameDecoder chosen by the
    /// reported format.
    /// </summary>
    private async Task StartArchiveStreamAtTimeAsync(DateTime localTime, bool preservePlaybackState = false)
    {
        // preservePlaybackState lets a seek keep _isPlaying, the play button and the desired
        // server speed.
        StopArchiveStream(preservePlaybackState: preservePlaybackState);
        // Drops audio queued for the old position so it does not play over the new one.
        FlushArchiveAudio();
        _currentPlaybackSequence = FindSequenceForTime(localTime);

        var version = Interlocked.Increment(ref _streamVersion);

        try
        {
            // StopArchiveStream disposed the previous source, so each session gets its own token
            // for its network calls, the demuxer and the decoder.
            _playbackCts = new CancellationTokenSource();

            _archiveSessionId = await _archiveStreamClient.InitArchiveStreamAsync(
                _server,
                _camera,
                localTime.ToUniversalTime(),
                startPosition: null,
                scale: "Forward",
                speed: 0,
                bookmarksList: true,
                audio: "PCM",
                cancellationToken: _playbackCts.Token);

            if (string.IsNullOrWhiteSpace(_archiveSessionId))
            {
                ShowNoArchiveData();
                return;
            }

            var result = await _archiveStreamClient.GetArchiveStreamWithFormatAsync(
                _server,
                _archiveSessionId,
                preferRaw: true,
                cancellationToken: _playbackCts.Token);

            if (result == null)
            {
                ShowNoArchiveData();
                return;
            }

            var (stream, format) = result.Value;
            _currentArchiveFormat = format;

            // A newer start or stop happened during the awaits, so this stream is discarded
            // instead of being stored.
            if (version != Interlocked.Read(ref _streamVersion))
            {
                stream.Dispose();
                return;
            }

            _currentStream = stream;

            _archiveDemuxer = new ArchiveDemuxer(stream);
            // Audio frames go straight to PlayArchivePcmFrame, which does its own gating and
            // locking.
            _archiveDemuxer.PcmFrameReady += frame =>
            {
                PlayArchivePcmFrame(frame);
            };
            _archiveDemuxer.StateReceived += state =>
            {
                Console.WriteLine("[ARCHIVE STATE] " + state);
            };
            _archiveDemuxer.Start(_playbackCts.Token);

            // The decoder reads the demuxed video stream, not the raw server stream.
            _decoder = new FrameDecoder(_archiveDemuxer.VideoStream, format);

            ArchiveCameraView.IsVisible = true;
            ArchiveNoDataLabel.IsVisible = false;

            UpdateArchiveVideoSize();

            SetArchivePlaybackTime(localTime, updateTimeline: true);

            // Exact, case-sensitive format strings pick the path; any other value shows the
            // unsupported-format message.
            if (format == "mjpeg")
                StartArchiveMjpeg(version);
            else if (format == "h264" || format == "h265")
                StartArchiveHardwareVideo(format, version);
            else
                ShowUnsupportedFormat(format);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            Console.WriteLine($"[ARCHIVE] start error: {exception}");
            ShowNoArchiveData();
        }
    }
    /// <summary>
    /// Tears down the current session in a fixed order. Unless playback state is preserved, it
    /// clears the transition flag and the desired speed and resets the play button. Bumping the
    /// speed-request version abandons any pending speed change. The stream version is bumped before
    /// cancelling so frame callbacks already in flight see a stale version. Hardware decoders, the
    /// stream and the demuxer are disposed in separate try blocks, so one failure does not skip the
    /// rest. The server session is closed in the background.
    /// </summary>
    private void StopArchiveStream(bool clearFrame = false, bool preservePlaybackState = false)
    {
        if (!preservePlaybackState)
        {
            Interlocked.Exchange(ref _isSequenceTransitionInProgress, 0);
        }

        Interlocked.Increment(ref _archiveSpeedRequestVersion);
        if (!preservePlaybackState) Volatile.Write(ref _desiredArchiveServerSpeed, 0);

        StopArchiveAudio();
        StopArchivePlaybackTimer();

        _currentPlaybackSequence = null;

        if (!preservePlaybackState)
        {
            _isPlaying = false;
            // Resets the button to the glyph it shows whenever _isPlaying is false.
            PlayPauseButton.Text = "\uF04B";
            if (_isArchiveLandscape) _archiveOverlayMenuService?.Update(GetArchiveOverlayState());
        }

        Interlocked.Increment(ref _streamVersion);

        try
        {
            _playbackCts?.Cancel();
        }
        catch
        {
        }

        try
        {
            // Only the hardware decoders get an explicit dispose; the MJPEG decoder is simply
            // dropped.
            if (_decoder?.GetInternalDecoder() is H264StreamDecoder h264Decoder)
                h264Decoder.DisposeDecoder();

            if (_decoder?.GetInternalDecoder() is H265StreamDecoder h265Decoder)
                h265Decoder.DisposeDecoder();
        }
        catch
        {
        }

        try
        {
            _currentStream?.Dispose();
        }
        catch
        {
        }
        try
        {
            _archiveDemuxer?.Dispose();
        }
        catch
        {
        }

        _archiveDemuxer = null;

        _decoder = null;
        _currentStream = null;
        _playbackCts?.Dispose();
        _playbackCts = null;

        // The id is captured before the field is cleared, so the background stop targets the old
        // session even if a new one is opened at once.
        var sessionId = _archiveSessionId;
        _archiveSessionId = null;

        if (!string.IsNullOrWhiteSpace(sessionId))
        {
            // Runs without awaiting, so stopping does not wait for the server round trip.
            _ = Task.Run(async () =>
            {
                await _archiveStreamClient.StopArchiveStreamAsync(_server, sessionId);
            });
        }

        if (clearFrame)
        {
            // Posted to the main thread because StopArchiveStream can be called from non-UI
            // contexts.
            MainThread.BeginInvokeOnMainThread(() =>
            {
                ArchiveCameraView.ClearFrame();
                ShowNoArchiveData();
            });
        }
    }
    /// <summary>
    /// Picks the video path from the decoder's internal type rather than from a format string. It
    /// does nothing when no playback token exists, which means the stream was already stopped.
    /// </summary>
    private void StartArchiveDecoder(
        FrameDecoder decoder,
        long version)
    {
        if (_playbackCts == null)
            return;

        var internalDecoder = decoder.GetInternalDecoder();

        if (internalDecoder is H264StreamDecoder || internalDecoder is H265StreamDecoder)
        {
            StartArchiveHardwareVideo(
                internalDecoder is H264StreamDecoder ? "h264" : "h265",
                version);
            return;
        }

        StartArchiveMjpeg(version);
    }
    /// <summary>
    /// Subscribes to decoded bitmaps and pushes copies to the view on the main thread. The version
    /// is checked before posting and again on the UI thread. A frame that becomes stale at either
    /// point has its copy disposed instead of being shown, so frames from an old stream never
    /// replace the new one.
    /// </summary>
    private void StartArchiveMjpeg(long version)
    {
        if (_decoder == null || _playbackCts == null)
            return;

        _decoder.FrameReady += bitmap =>
        {
            if (bitmap == null)
                return;

            Bitmap? safeBitmap = null;

            try
            {
                safeBitmap = bitmap.Copy(
                    bitmap.GetConfig() ?? Bitmap.Config.Argb8888,
                    false);
            }
            catch
            {
                // If the copy fails, the frame is dropped.
                return;
            }

            if (version != Interlocked.Read(ref _streamVersion))
            {
                try
                {
                    safeBitmap.Dispose();
                }
                catch
                {
                }

                return;
            }

            MainThread.BeginInvokeOnMainThread(() =>
            {
                if (version != Interlocked.Read(ref _streamVersion))
                {
                    try
                    {
                        safeBitmap.Dispose();
                    }
                    catch
                    {
                    }

                    return;
                }

                ArchiveCameraView.UpdateFrame(safeBitmap);

                ArchiveCameraView.IsVisible = true;
                ArchiveNoDataLabel.IsVisible = false;
            });
        };

        // Captured locally so the background loop keeps this decoder and token after
        // StopArchiveStream clears the fields.
        var decoder = _decoder;
        var playbackToken = _playbackCts.Token;
        _ = Task.Run(async () =>
        {
            try
            {
                await decoder.StartDecoding(null, playbackToken);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception exception)
            {
                Console.WriteLine($"[ARCHIVE MJPEG] decoding error: {exception}");
            }
        });
    }
    /// <summary>
    /// Starts surface-based decoding. Without a valid surface it only sets _startAfterSurfaceReady
    /// and returns. Otherwise it attaches a first-frame handler bound to this session and version,
    /// sets the surface, and runs decoding in the background. A second task waits 150 ms and then
    /// asks the server for speed 1. It does so only if the stream and session are still current and
    /// no play or speed request has set a desired speed yet; StopArchiveStream resets that value to
    /// zero.
    /// </summary>
    private void StartArchiveHardwareVideo(
        string format,
        long version)
    {
        if (_decoder == null || _playbackCts == null)
            return;

        var surface = GetValidArchiveSurface();

        if (surface == null || !surface.IsValid)
        {
            _startAfterSurfaceReady = true;
            return;
        }

        // Captured so the first-frame handler and bootstrap task can tell whether they still refer
        // to the live session.
        var sessionId = _archiveSessionId;

        if (string.IsNullOrWhiteSpace(sessionId))
            return;

        var decoder = _decoder;
        var playbackToken = _playbackCts.Token;

        var internalDecoder = decoder.GetInternalDecoder();

        if (internalDecoder is H264StreamDecoder h264Decoder)
        {
            h264Decoder.FirstFrameRendered += () =>
            {
                OnArchiveFirstHardwareFrameRendered(sessionId, version);
            };

            h264Decoder.SetSurface(surface);
        }
        else if (internalDecoder is H265StreamDecoder h265Decoder)
        {
            h265Decoder.FirstFrameRendered += () =>
            {
                OnArchiveFirstHardwareFrameRendered(sessionId, version);
            };

            h265Decoder.SetSurface(surface);
        }
        else
        {
            return;
        }

        _ = Task.Run(async () =>
        {
            try
            {
                await decoder.StartDecoding(null, playbackToken);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception exception)
            {
                Console.WriteLine($"[ARCHIVE {format}] decoding error: {exception}");
            }
        });

        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(150);

                if (version != Interlocked.Read(ref _streamVersion))
                    return;

                if (sessionId != _archiveSessionId)
                    return;

                if (Volatile.Read(ref _desiredArchiveServerSpeed) != 0)
                    return;

                await ApplyArchiveBootstrapSpeedAsync(sessionId, version, 1);
            }
            catch (Exception exception)
            {
                Console.WriteLine($"[ARCHIVE BOOTSTRAP] Start error: {exception}");
            }
        });
    }
    /// <summary>
    /// Ensures an AudioTrack that matches the frame's format. When the format is unchanged, it only
    /// restarts playback if the page is playing, audio is enabled and the speed is exactly 1. A
    /// change releases the old track; the nested lock is fine because C# Monitor locks are
    /// re-entrant. Only 16-bit PCM is supported; any other depth leaves no track, so later writes
    /// are skipped.
    /// </summary>
    private void StartArchivePcmAudioIfNeeded(ArchiveMultipartFrame frame)
    {
        lock (_archiveAudioLock)
        {
            if (IsSameArchiveAudioFormat(frame))
            {
                if (_isPlaying &&
                    _isArchiveAudioEnabled &&
                    _playbackSpeed == 1)
                {
                    try
                    {
                        _archiveAudioTrack?.Play();
                    }
                    catch
                    {
                    }
                }

                return;
            }

            StopArchiveAudio();

            if (frame.BitsPerSample != 16)
                return;

            // Two channels map to stereo, and every other count maps to mono.
            var channelConfig = frame.NumberOfChannels == 2
                ? ChannelOut.Stereo
                : ChannelOut.Mono;

            var minBufferSize = AudioTrack.GetMinBufferSize(
                frame.SampleFrequency,
                channelConfig,
                Encoding.Pcm16bit);

            // If the platform reports no valid minimum, the fallback is one second of 16-bit
            // audio. For example, 8000 Hz mono gives 8000 × 1 × 2 = 16000 bytes.
            if (minBufferSize <= 0)
                minBufferSize = frame.SampleFrequency * frame.NumberOfChannels * 2;

            _archiveAudioTrack = new AudioTrack(
                Android.Media.Stream.Music,
                frame.SampleFrequency,
                channelConfig,
                Encoding.Pcm16bit,
                minBufferSize * 2,
                AudioTrackMode.Stream);

            // The format fields are stored so IsSameArchiveAudioFormat can skip recreating the
            // track for the following frames.
            _archiveAudioSampleFrequency = frame.SampleFrequency;
            _archiveAudioBitsPerSample = frame.BitsPerSample;
            _archiveAudioChannels = frame.NumberOfChannels;

            _archiveAudioTrack.Play();
        }
    }

    /// <summary>
    /// Pause then Flush discards queued samples, so audio from before a seek does not play. The
    /// track is resumed only when playback conditions allow it.
    /// </summary>
    private void FlushArchiveAudio()
    {
        lock (_archiveAudioLock)
        {
            if (_archiveAudioTrack == null)
                return;

            try
            {
                _archiveAudioTrack.Pause();
                _archiveAudioTrack.Flush();

                if (_isPlaying && _isArchiveAudioEnabled && _playbackSpeed == 1)
                    _archiveAudioTrack.Play();
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// The enabled and speed checks are made before taking the lock; only the track access needs
    /// it.
    /// </summary>
    private void ResumeArchiveAudio()
    {
        if (!_isArchiveAudioEnabled)
            return;

        if (_playbackSpeed != 1)
            return;

        lock (_archiveAudioLock)
        {
            if (_archiveAudioTrack == null)
                return;

            try
            {
                _archiveAudioTrack.Play();
            }
            catch
            {
            }
        }
    }
    /// <summary>
    /// A null track always counts as a mismatch, so the stored format values only matter while a
    /// track exists.
    /// </summary>
    private bool IsSameArchiveAudioFormat(ArchiveMultipartFrame frame)
    {
        return _archiveAudioTrack != null &&
               _archiveAudioSampleFrequency == frame.SampleFrequency &&
               _archiveAudioBitsPerSample == frame.BitsPerSample &&
               _archiveAudioChannels == frame.NumberOfChannels;
    }
    /// <summary>
    /// Writes one PCM frame. The frame is dropped when audio is off, playback is paused or the
    /// speed is not 1, or when the payload is empty. StartArchivePcmAudioIfNeeded creates or reuses
    /// the track before the locked write.
    /// </summary>
    private void PlayArchivePcmFrame(ArchiveMultipartFrame frame)
    {
        if (!_isArchiveAudioEnabled)
            return;

        if (!_isPlaying)
            return;

        if (Math.Abs(_playbackSpeed - 1d) > 0.0001)
        {
            // При ускоренном/замедленном воспроизведении отключаем звук,
            // чтобы не устраивать цирк с тональностью, очередью и потерей синхронизации.
            return;
        }

        if (frame.Payload == null || frame.Payload.Length == 0)
            return;

        StartArchivePcmAudioIfNeeded(frame);

        lock (_archiveAudioLock)
        {
            if (_archiveAudioTrack == null)
                return;

            try
            {
                _archiveAudioTrack.Write(
                    frame.Payload,
                    0,
                    frame.Payload.Length);
            }
            catch (Exception exception)
            {
                Console.WriteLine($"[ARCHIVE PCM] write error: {exception}");
            }
        }
    }
    /// <summary>
    /// Each call sits in its own try block so a failing Pause or Flush still reaches Release.
    /// Clearing the field makes the next frame build a new track.
    /// </summary>
    private void StopArchiveAudio()
    {
        lock (_archiveAudioLock)
        {
            try
            {
                _archiveAudioTrack?.Pause();
            }
            catch
            {
            }

            try
            {
                _archiveAudioTrack?.Flush();
            }
            catch
            {
            }

            try
            {
                _archiveAudioTrack?.Release();
            }
            catch
            {
            }

            _archiveAudioTrack = null;
        }
    }
    /// <summary>
    /// Starts playback. _isPlaybackStarting blocks reentry, and the play-request version lets a
    /// date change or a newer play request cancel this one between awaits. If the selected day has
    /// no archive, it first tries the nearest future archive. It opens a session if none exists,
    /// applies the speed on the server, and only then marks playback running and starts the timer.
    /// </summary>
    private async Task PlayArchivePlaybackAsync()
    {
        if (_isPlaybackStarting)
            return;

        var playRequestVersion = Interlocked.Increment(ref _archivePlayRequestVersion);

        _isPlaybackStarting = true;
        SetPlayButtonEnabled(false);

        try
        {
            if (!_hasArchiveForSelectedDate || _archiveSequences.Count == 0)
            {
                var found = await TryPrepareNearestFutureArchiveAsync(playRequestVersion);

                if (!found)
                {
                    ShowNoArchiveData();
                    return;
                }
            }

            if (playRequestVersion != Interlocked.Read(ref _archivePlayRequestVersion))
                return;

            if (string.IsNullOrWhiteSpace(_archiveSessionId))
            {
                // No session exists, for example after an export or a failed start, so one is
                // opened at the current playback position.
                await StartArchiveStreamAtTimeAsync(_archivePlaybackTime);
            }

            if (playRequestVersion != Interlocked.Read(ref _archivePlayRequestVersion))
                return;

            if (string.IsNullOrWhiteSpace(_archiveSessionId))
                return;

            var ok = await ApplyArchiveStreamSpeedAsync(_playbackSpeed);

            if (!ok)
                return;

            if (playRequestVersion != Interlocked.Read(ref _archivePlayRequestVersion))
                return;

            // A stop or a different speed request changed the desired server speed meanwhile, so
            // this request no longer applies.
            if (Volatile.Read(ref _desiredArchiveServerSpeed) != _playbackSpeed)
                return;

            _isPlaying = true;
            PlayPauseButton.Text = "\uF04C";
            ResumeArchiveAudio();
            if (_isArchiveLandscape)
            {
                _archiveOverlayMenuService?.Update(GetArchiveOverlayState());
            }

            StartArchivePlaybackTimer(_archivePlaybackTime, _playbackSpeed);
        }
        finally
        {
            // Runs on every early return as well, so the play button is always re-enabled.
            _isPlaybackStarting = false;
            SetPlayButtonEnabled(true);
        }
    }
    /// <summary>
    /// The speed is stored and shown even while paused, so the next play uses it. Audio is kept
    /// only at 1x: other speeds pause and flush the track. The server and playback timer are
    /// updated only while playing with a session; the timer restarts from the current position at
    /// the new rate.
    /// </summary>
    private async Task SetArchiveSpeedAsync(double speed)
    {
        if (!IsSupportedArchiveSpeed(speed))
            return;

        _playbackSpeed = speed;
        UpdatePlaybackSpeedBadge();

        if (Math.Abs(speed - 1d) < 0.0001)
        {
            if (_isPlaying)
            {
                ResumeArchiveAudio();
            }
        }
        else
        {
            lock (_archiveAudioLock)
            {
                try
                {
                    _archiveAudioTrack?.Pause();
                    _archiveAudioTrack?.Flush();
                }
                catch
                {
                }
            }
        }

        if (!_isPlaying || string.IsNullOrWhiteSpace(_archiveSessionId))
        {
            return;
        }

        var applied = await ApplyArchiveStreamSpeedAsync(speed);

        if (!applied)
            return;

        StartArchivePlaybackTimer(_archivePlaybackTime, _playbackSpeed);
    }
    /// <summary>
    /// _isArchiveSpeedSheetOpen and the disabled button prevent a second sheet from opening while
    /// one is shown.
    /// </summary>
    private async Task ShowArchiveSpeedActionSheetAsync()
    {
        if (_isArchiveSpeedSheetOpen)
            return;

        _isArchiveSpeedSheetOpen = true;
        ArchiveSpeedButton.IsEnabled = false;
        ArchiveSpeedButton.Opacity = 0.7;

        try
        {
            var options = SupportedArchiveSpeeds
                .Select(speed =>
                {
                    var text = "x" + FormatArchiveSpeed(speed);
                    var isCurrent = Math.Abs(speed - _playbackSpeed) < 0.0001;

                    // The current speed gets a check mark, and the others are padded with spaces
                    // so the labels line up.
                    return new
                    {
                        Speed = speed,
                        Text = isCurrent ? "✓  " + text : "     " + text
                    };
                })
                .ToList();

            var title = Localizer.GetString("ArchivePage_SpeedLabel") + ": x" + FormatArchiveSpeed(_playbackSpeed);
            var cancelText = Localizer.GetString("Common_Cancel");

            var selectedAction = await DisplayActionSheet(
                title,
                cancelText,
                null,
                options.Select(option => option.Text).ToArray());

            if (string.IsNullOrWhiteSpace(selectedAction) || selectedAction == cancelText)
                return;

            // The sheet returns only the chosen text, so the option is found again by that text.
            var selectedOption = options.FirstOrDefault(option => option.Text == selectedAction);

            if (selectedOption == null)
                return;

            // Choosing the speed already in use does nothing.
            if (Math.Abs(selectedOption.Speed - _playbackSpeed) < 0.0001)
                return;

            await SetArchiveSpeedAsync(selectedOption.Speed);
        }
        catch (Exception exception)
        {
            Console.WriteLine($"[ARCHIVE SPEED SHEET] Error: {exception}");
        }
        finally
        {
            _isArchiveSpeedSheetOpen = false;
            ArchiveSpeedButton.IsEnabled = true;
            ArchiveSpeedButton.Opacity = 1;
        }
    }

    /// <summary>
    /// Asks the server for a 1920×1080 snapshot at the current playback time, writes it to the
    /// cache directory and opens the system share sheet. An empty result shows an error alert
    /// instead. Exceptions from the write or the share are not caught here.
    /// </summary>
    private async Task SaveCurrentArchiveFrameAsync()
    {
        var bytes = await _httpApiService.ExportArchiveSnapshotBytesAsync(
            _server,
            _camera.CameraID,
            _archivePlaybackTime,
            1920,
            1080,
            true);

        if (bytes == null || bytes.Length == 0)
        {
            await DisplayAlert(
                Localizer.GetString("CameraPage_BottomArchiveLabel"),
                Localizer.GetString("Common_ArchiveSaveFrameError"),
                Localizer.GetString("Common_Ok"));
            return;
        }

        var fileName = $"{_camera.Name}_{_archivePlaybackTime:yyyyMMdd_HHmmss}.jpg";

        var filePath = System.IO.Path.Combine(
            FileSystem.CacheDirectory,
            string.Join("_", fileName.Split(System.IO.Path.GetInvalidFileNameChars())));

        await File.WriteAllBytesAsync(
            filePath,
            bytes);

        await Share.Default.RequestAsync(new ShareFileRequest
        {
            Title = Localizer.GetString("Common_ArchiveFrame"),
            File = new ShareFile(filePath)
        });
    }
    /// <summary>
    /// Shows a limit alert when export is not allowed. Otherwise it stops the stream and opens the
    /// export popup at the current playback time. The stream stays stopped until the export is
    /// cancelled or completed.
    /// </summary>
    private Task ExportArchiveAsync()
    {
        if (!CanExportArchiveVideo())
        {
            return DisplayAlert(
                Localizer.GetString("CameraPage_BottomArchiveLabel"),
                Localizer.GetString("Common_ArchiveExportLimited"),
                Localizer.GetString("Common_Ok"));
        }
        
        ArchiveCameraView.IsVisible = false;
        StopArchiveStream();

        ArchiveExportPopup.Show(_archivePlaybackTime);

        return Task.CompletedTask;
    }

    /// <summary>
    /// The stream was stopped when the popup opened, so cancelling restarts it at the same
    /// position, or shows the no-data state when the day has no archive.
    /// </summary>
    private async void OnExportCanceled(object sender, EventArgs e)
    {
        ArchiveExportPopup.Close();

        if (_hasArchiveForSelectedDate && _archiveSequences.Count > 0)
            await StartArchiveStreamAtTimeAsync(_archivePlaybackTime);
        else
            ShowNoArchiveData();
    }

    private async void OnExportRequested(object sender, EventArgs e)
    {
        var start = ArchiveExportPopup.StartTime;
        var end = ArchiveExportPopup.EndTime;
        
        // The popup stays open on validation errors so the interval can be corrected. An interval
        // exactly equal to MaxArchiveExportDuration is accepted.
        if (end <= start)
        {
            await DisplayAlert(
                Localizer.GetString("CameraPage_BottomArchiveLabel"), 
				Localizer.GetString("Common_ArchiveIntervalError"),
                Localizer.GetString("Common_Ok"));

            return;
        }

        if (end - start > MaxArchiveExportDuration)
        {
            await DisplayAlert(
                Localizer.GetString("CameraPage_BottomArchiveLabel"), 
				Localizer.GetString("Common_ArchiveMaxIntervalError"),
                Localizer.GetString("Common_Ok"));

            return;
        }

        ArchiveExportPopup.Close();

        await RunArchiveExportAsync(start, end);
    }
}
