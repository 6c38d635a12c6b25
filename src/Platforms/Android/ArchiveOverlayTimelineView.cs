/*
 * Draws a horizontal archive timeline whose visible window is always centred on the current time.
 * A fixed red marker sits at the view's centre, white bars mark recorded sequences, and tick
 * labels adapt to the zoom level. External state arrives through UpdateState, which sets the total
 * range, the sequences and the current time unless a touch gesture or a recent local selection is
 * holding the position. A single-finger drag shifts the current time in proportion to the visible
 * duration, and a two-finger pinch rescales that duration between 5 seconds and 24 hours. Drags
 * raise TimePreviewChanged while moving and TimeSelected when a moved drag ends, after which
 * SuppressExternalTimeUpdate stays true for up to two seconds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Graphics;
using Android.Views;
using MobileClientV2.Models;
using Color = Android.Graphics.Color;
using Paint = Android.Graphics.Paint;
using RectF = Android.Graphics.RectF;
using View = Android.Views.View;

namespace MobileClientV2.Platforms.Android;

/// <summary>
/// Native Android timeline for the right-side archive overlay.
/// It is intentionally custom-drawn so it can use compact tick labels,
/// plain red playhead line and archive sequence marks without heavy WebView/SVG work.
/// </summary>
public sealed class ArchiveOverlayTimelineView : View
{
    /// <summary>
    /// ClampVisibleDuration enforces these bounds; DefaultVisibleDuration replaces non-positive
    /// durations and windows missing from the incoming state.
    /// </summary>
    private static readonly TimeSpan MinVisibleDuration = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan DefaultVisibleDuration = TimeSpan.FromHours(8);
    private static readonly TimeSpan MaxVisibleDuration = TimeSpan.FromHours(24);

    /// <summary>
    /// Defaults used until the first UpdateState: a whole local day with an eight-hour window
    /// centred on noon, matching DefaultVisibleDuration.
    /// </summary>
    private DateTime _totalStart = DateTime.Today;
    private DateTime _totalEnd = DateTime.Today.AddDays(1);
    private DateTime _visibleStart = DateTime.Today.AddHours(8);
    private DateTime _visibleEnd = DateTime.Today.AddHours(16);
    private DateTime _currentTime = DateTime.Today.AddHours(12);
    /// <summary>
    /// UpdateState rebuilds this list, keeping only sequences of positive length and sorting them
    /// by start.
    /// </summary>
    private List<ArchiveSequence> _sequences = new();

    /// <summary>
    /// _isDragging is also set during pinches, so CompleteDrag and UpdateState treat a pinch as an
    /// interaction too; _hasMoved turns true only once the finger passes the touch slop.
    /// </summary>
    private bool _isDragging;
    private bool _hasMoved;
    private float _downX;
    /// <summary>
    /// Drag offsets are measured from this anchor and _downX rather than from the previous move
    /// event, so rounding does not accumulate across move events.
    /// </summary>
    private DateTime _dragStartCenterTime;

    private bool _isPinching;
    private float _pinchStartDistance;
    private TimeSpan _pinchStartVisibleDuration;
    /// <summary>
    /// Once a pinch changes the zoom, UpdateState keeps the local visible duration instead of the
    /// window length sent in the state.
    /// </summary>
    private bool _hasLocalVisibleDuration;
    private readonly float _touchSlop;

    // Keep the selected archive time stable while native gestures are finishing.
    // Android archive replay sends progress changes back into this view model host.
    // Without this hold, the position update can immediately overwrite the touch
    // interaction and make scrubbing feel jumpy/toggled.
    private static readonly TimeSpan PendingSelectionHoldDuration = TimeSpan.FromSeconds(2);
    /// <summary>
    /// CompleteDrag sets this after a committed drag. UpdateState clears it once incoming time is
    /// within two seconds of it or the UTC hold deadline has passed.
    /// </summary>
    private DateTime? _pendingSelectedTime;
    private DateTime _pendingSelectionUntilUtc;



    /// <summary>
    /// These paints are configured once in InitializePaints and reused on every OnDraw pass.
    /// </summary>
    private readonly Paint _trackPaint = new(PaintFlags.AntiAlias);
    private readonly Paint _minorTickPaint = new(PaintFlags.AntiAlias);
    private readonly Paint _majorTickPaint = new(PaintFlags.AntiAlias);
    private readonly Paint _sequencePaint = new(PaintFlags.AntiAlias);
    private readonly Paint _markerPaint = new(PaintFlags.AntiAlias);
    private readonly Paint _textPaint = new(PaintFlags.AntiAlias);
    private readonly Paint _tooltipPaint = new(PaintFlags.AntiAlias);
    private readonly Paint _tooltipTextPaint = new(PaintFlags.AntiAlias);

    /// <summary>
    /// TimePreviewChanged fires on each drag move past the slop; TimeSelected fires once when a
    /// moved single-finger drag ends with Up or Cancel.
    /// </summary>
    public event Action<DateTime>? TimePreviewChanged;
    public event Action<DateTime>? TimeSelected;

    public ArchiveOverlayTimelineView(Context context) : base(context)
    {
        // Makes sure OnDraw runs for this custom-drawn view.
        SetWillNotDraw(false);
        SetBackgroundColor(Color.Transparent);
        Clickable = true;
        Focusable = false;

        // Falls back to 4 dp when the configuration is unavailable; movements shorter than this
        // never count as a drag.
        _touchSlop = ViewConfiguration.Get(context)?.ScaledTouchSlop ?? Dp(4);
        InitializePaints();
    }

    public bool IsUserInteracting => _isDragging || _isPinching;

    public DateTime CurrentTime => _currentTime;
    public DateTime VisibleStart => _visibleStart;
    public DateTime VisibleEnd => _visibleEnd;
    public TimeSpan VisibleDuration => _visibleEnd - _visibleStart;

    /// <summary>
    /// Hosts can check this before pushing playback progress. It is true during a drag or pinch,
    /// and for two seconds after a committed selection unless UpdateState has already accepted a
    /// matching time.
    /// </summary>
    public bool SuppressExternalTimeUpdate
    {
        get
        {
            if (IsUserInteracting)
            {
                return true;
            }

            return _pendingSelectedTime.HasValue && DateTime.UtcNow < _pendingSelectionUntilUtc;
        }
    }

    private void InitializePaints()
    {
        _trackPaint.Color = Color.Argb(180, 255, 255, 255);
        _trackPaint.StrokeWidth = Dp(4);
        _trackPaint.StrokeCap = Paint.Cap.Round;

        _minorTickPaint.Color = Color.Argb(80, 255, 255, 255);
        _minorTickPaint.StrokeWidth = Dp(1);

        _majorTickPaint.Color = Color.Argb(210, 255, 255, 255);
        _majorTickPaint.StrokeWidth = Dp(1);

        _sequencePaint.Color = Color.White;
        _sequencePaint.SetStyle(Paint.Style.Fill);

        _markerPaint.Color = Color.Rgb(255, 59, 59);
        _markerPaint.StrokeWidth = Dp(2);
        _markerPaint.StrokeCap = Paint.Cap.Square;

        _textPaint.Color = Color.White;
        _textPaint.TextSize = Sp(13);
        _textPaint.TextAlign = Paint.Align.Center;
        _textPaint.SetTypeface(Typeface.Create(Typeface.Default, TypefaceStyle.Bold));

        _tooltipPaint.Color = Color.Rgb(16, 22, 29);
        _tooltipPaint.SetStyle(Paint.Style.Fill);

        _tooltipTextPaint.Color = Color.Rgb(242, 246, 250);
        _tooltipTextPaint.TextSize = Sp(11);
        _tooltipTextPaint.TextAlign = Paint.Align.Center;
        _tooltipTextPaint.SetTypeface(Typeface.Create(Typeface.Default, TypefaceStyle.Bold));
    }

    public void UpdateState(ArchiveOverlayMenuState? state)
    {
        if (state == null)
        {
            return;
        }

        // A non-increasing total range is ignored and the previous range is kept, so Clamp always
        // gets min <= max.
        if (state.TotalEnd > state.TotalStart)
        {
            _totalStart = state.TotalStart;
            _totalEnd = state.TotalEnd;
        }

        // A null sequence list yields an empty list, which makes DrawSequences draw nothing.
        _sequences = state.Sequences?
            .Where(sequence => sequence.RecordEnd > sequence.RecordStart)
            .OrderBy(sequence => sequence.RecordStart)
            .ToList() ?? new List<ArchiveSequence>();

        // ВАЖНО:
        // Во время локального скрабинга Android сам меняет CurrentTime в onMove/CompleteDrag.
        // Бэкенд может в это же время прислать старое состояние/опрос того же оверлея.
        // Такое запоздавшее состояние не должно двигать Android-таймлайн назад.
        if (_isDragging)
        {
            // While dragging, only the range and the sequences are taken from the state. The local
            // time is re-clamped into the possibly new range and the window is recentred at the
            // current zoom.
            _currentTime = Clamp(_currentTime, _totalStart, _totalEnd);
            RecenterVisibleRange();
            Invalidate();
            return;
        }

        // A default CurrentTime means no time was supplied, so local now is used instead.
        var nextTime = state.CurrentTime == default ? DateTime.Now : state.CurrentTime;
        nextTime = Clamp(nextTime, _totalStart, _totalEnd);

        // Example: with a pending 10:00:00, an incoming 09:59:59 matches within two seconds, so
        // the hold is dropped and 09:59:59 is used. An incoming 09:30:00 inside the hold is
        // ignored and 10:00:00 stays.
        if (_pendingSelectedTime != null)
        {
            var pending = Clamp(_pendingSelectedTime.Value, _totalStart, _totalEnd);
            var pendingMatches = Math.Abs((nextTime - pending).TotalSeconds) <= 2;
            var pendingExpired = DateTime.UtcNow >= _pendingSelectionUntilUtc;

            if (!pendingMatches && !pendingExpired)
            {
                _currentTime = pending;
                RecenterVisibleRange();
                Invalidate();
                return;
            }

            _pendingSelectedTime = null;
        }

        _currentTime = Clamp(nextTime, _totalStart, _totalEnd);
        // Zoom priority: a local pinch zoom wins, then the state's window length, then eight
        // hours; the result is then clamped to 5 s–24 h.
        var stateVisibleDuration = state.VisibleEnd > state.VisibleStart
            ? state.VisibleEnd - state.VisibleStart
            : DefaultVisibleDuration;

        var visibleDuration = _hasLocalVisibleDuration && VisibleDuration > TimeSpan.Zero
            ? VisibleDuration
            : stateVisibleDuration;

        visibleDuration = ClampVisibleDuration(visibleDuration);
        // Only the duration comes from the state; the window is always recentred on the current
        // time, so state.VisibleStart is never used as a position.
        SetVisibleAroundCenter(_currentTime, visibleDuration);
        Invalidate();
    }

    public override bool OnTouchEvent(MotionEvent? e)
    {
        if (e == null)
        {
            return false;
        }

        switch (e.ActionMasked)
        {
            case MotionEventActions.Down:
                StartDrag(e);
                return true;

            // A second finger turns the gesture into a pinch; StartPinch records the baseline
            // finger distance and zoom.
            case MotionEventActions.PointerDown:
                if (e.PointerCount >= 2)
                {
                    StartPinch(e);
                }

                return true;

            // If the pinch was not started on PointerDown, the first two-pointer move starts it,
            // so UpdatePinch always has a baseline.
            case MotionEventActions.Move:
                if (_isPinching || e.PointerCount >= 2)
                {
                    if (!_isPinching)
                    {
                        StartPinch(e);
                    }

                    UpdatePinch(e);
                }
                else
                {
                    UpdateDrag(e);
                }

                return true;

            case MotionEventActions.PointerUp:
                HandlePinchPointerUp(e);
                return true;

            // Up commits the selection; Cancel below also commits, so an interrupted drag still
            // selects its last time.
            case MotionEventActions.Up:
                CompleteDrag(commitSelection: true);
                PerformClick();
                return true;

            case MotionEventActions.Cancel:
                CompleteDrag(commitSelection: true);
                return true;
        }

        return base.OnTouchEvent(e);
    }

    public override bool PerformClick()
    {
        base.PerformClick();
        return true;
    }

    /// <summary>
    /// Asks scrolling parents not to intercept, so horizontal drags stay with the timeline until
    /// CompleteDrag releases them.
    /// </summary>
    private void StartDrag(MotionEvent e)
    {
        Parent?.RequestDisallowInterceptTouchEvent(true);

        _isDragging = true;
        _hasMoved = false;
        _downX = e.GetX();
        _dragStartCenterTime = _currentTime;
    }

    private void UpdateDrag(MotionEvent e)
    {
        if (!_isDragging || Width <= 0)
        {
            return;
        }

        var currentX = e.GetX();
        var deltaX = currentX - _downX;

        if (!_hasMoved && Math.Abs(deltaX) < _touchSlop)
        {
            return;
        }

        _hasMoved = true;
        // Uses the same 18 dp insets as OnDraw, so one pixel of drag equals one pixel of drawn
        // timeline.
        var timelineWidth = Math.Max(1f, Width - Dp(18) * 2);
        var visibleTicks = Math.Max(1L, VisibleDuration.Ticks);

        // IMPORTANT: The movable cursor in this view is a fixed center marker.
        // When the finger moves right, the archive time must move forward.
        // Therefore the timeline content must move leftwards: subtract deltaX.
        // Android ticks must be scaled by VisibleTicks / timelineWidth, otherwise
        // 1 hour of visible range can move by much more than 1 hour per screen swipe.
        var timeDelta = -deltaX;
        // Example: a 1-hour window over a 360 px timeline gives 36,000,000,000 / 360 = 100,000,000
        // ticks, or 10 s, per pixel. A 36 px move to the left (deltaX -36) moves the time forward
        // 360 s.
        var ticksPerPixel = (double)visibleTicks / timelineWidth;
        var ticksDelta = (long)Math.Round(timeDelta * ticksPerPixel, MidpointRounding.AwayFromZero);

        // Adding with saturation keeps the DateTime constructor from throwing near MinValue or
        // MaxValue, and the original Kind is preserved.
        var nextTicks = SafeAddTicks(_dragStartCenterTime.Ticks, ticksDelta);
        var nextTime = new DateTime(nextTicks, _dragStartCenterTime.Kind);
        _currentTime = Clamp(nextTime, _totalStart, _totalEnd);

        RecenterVisibleRange();
        TimePreviewChanged?.Invoke(_currentTime);
        Invalidate();
    }


    /// <summary>
    /// Also sets _isDragging so the gesture counts as user interaction. A zero finger distance is
    /// floored to 1 so UpdatePinch never divides by zero.
    /// </summary>
    private void StartPinch(MotionEvent e)
    {
        if (e.PointerCount < 2)
        {
            return;
        }

        Parent?.RequestDisallowInterceptTouchEvent(true);

        _isDragging = true;
        _isPinching = true;
        _hasMoved = false;
        _pinchStartDistance = GetDistance(e, 0, 1);

        if (_pinchStartDistance <= 0f)
        {
            _pinchStartDistance = 1f;
        }

        // The zoom is computed relative to this baseline, not the last frame, so the ratio maps
        // directly to the total change.
        _pinchStartVisibleDuration = ClampVisibleDuration(VisibleDuration);
        Invalidate();
    }

    private void UpdatePinch(MotionEvent e)
    {
        if (!_isPinching || e.PointerCount < 2 || _pinchStartDistance <= 0f)
        {
            return;
        }

        var distance = GetDistance(e, 0, 1);
        if (distance <= 0f)
        {
            return;
        }

        var ratio = distance / _pinchStartDistance;
        if (ratio <= 0f || double.IsNaN(ratio) || double.IsInfinity(ratio))
        {
            return;
        }

        // Pinch out makes the visible interval shorter: small timeline, large labels.
        // Pinch in makes the visible interval wider.
        var nextTicks = (long)Math.Round(_pinchStartVisibleDuration.Ticks / ratio, MidpointRounding.AwayFromZero);
        nextTicks = Math.Clamp(nextTicks, MinVisibleDuration.Ticks, MaxVisibleDuration.Ticks);

        // SetVisibleDuration recentres on the current time, so zoom always pivots on the centre
        // marker, not between the fingers.
        SetVisibleDuration(TimeSpan.FromTicks(nextTicks));
        _hasLocalVisibleDuration = true;
        Invalidate();
    }
    /// <summary>
    /// PointerCount still includes the lifting pointer, which ActionIndex identifies. With three
    /// fingers down, the remaining two rebase the pinch; with two, the remaining finger becomes a
    /// fresh drag anchor so the time does not jump.
    /// </summary>
    private void HandlePinchPointerUp(MotionEvent e)
    {
        if (!_isPinching)
        {
            return;
        }

        var keepIndex = -1;
        var nextIndex = -1;

        for (var i = 0; i < e.PointerCount; i++)
        {
            if (i == e.ActionIndex)
            {
                continue;
            }

            if (keepIndex < 0)
            {
                keepIndex = i;
            }
            else
            {
                nextIndex = i;
                break;
            }
        }

        if (keepIndex >= 0 && nextIndex >= 0)
        {
            _pinchStartDistance = GetDistance(e, keepIndex, nextIndex);
            if (_pinchStartDistance <= 0f)
            {
                _pinchStartDistance = 1f;
            }

            _pinchStartVisibleDuration = ClampVisibleDuration(VisibleDuration);
        }
        else
        {
            _isPinching = false;
            _pinchStartDistance = 0f;

            if (keepIndex >= 0)
            {
                _isDragging = true;
                _hasMoved = false;
                // The drag restarts from the remaining finger and the current time, and _hasMoved
                // is reset so the slop applies again.
                _downX = e.GetX(keepIndex);
                _dragStartCenterTime = _currentTime;
            }
            else
            {
                _isDragging = false;
            }

            Invalidate();
        }
    }

    private void CompleteDrag(bool commitSelection)
    {
        if (!_isDragging && !_isPinching)
        {
            return;
        }

        // Computed before the flags are reset. A gesture still pinching never notifies, and a tap
        // that never passed the slop never notifies.
        var shouldNotify = commitSelection && !_isPinching && _hasMoved;

        _isDragging = false;
        _isPinching = false;
        _hasMoved = false;
        _pinchStartDistance = 0f;

        // Releases the intercept request made in StartDrag or StartPinch.
        Parent?.RequestDisallowInterceptTouchEvent(false);
        Invalidate();

        if (shouldNotify)
        {
            // The hold is set before TimeSelected is invoked, so an UpdateState triggered from a
            // handler already sees it.
            _pendingSelectedTime = _currentTime;
            _pendingSelectionUntilUtc = DateTime.UtcNow + PendingSelectionHoldDuration;
            TimeSelected?.Invoke(_currentTime);
        }
    }

    protected override void OnDraw(Canvas canvas)
    {
        base.OnDraw(canvas);

        if (Width <= 0 || Height <= 0)
        {
            return;
        }

        var height = Height;
        var left = Dp(18);
        var right = Width - Dp(18);
        var timelineWidth = Math.Max(1f, right - left);
        // The track sits slightly below the vertical middle, leaving room above for the tooltip
        // and below for labels.
        var trackY = height * 0.52f;
        var centerX = Width / 2f;

        // Draw order matters: sequence bars cover the ticks, and the red marker is drawn last so
        // it stays on top.
        DrawTrack(canvas, left, right, trackY);
        DrawTicks(canvas, left, timelineWidth, trackY, centerX);
        DrawSequences(canvas, left, timelineWidth, trackY);
        DrawCurrentMarker(canvas, centerX, trackY);

        // The tooltip appears only during a moved drag; pinches reset _hasMoved and never set it.
        if (_isDragging && _hasMoved)
        {
            DrawTimeTooltip(canvas, centerX, trackY);
        }
    }

    private void DrawTrack(Canvas canvas, float left, float right, float trackY)
    {
        canvas.DrawLine(left, trackY, right, trackY, _trackPaint);
    }

    private void DrawSequences(Canvas canvas, float left, float timelineWidth, float trackY)
    {
        if (_sequences.Count == 0)
        {
            return;
        }

        foreach (var sequence in _sequences)
        {
            var start = sequence.RecordStart;
            var end = sequence.RecordEnd;

            // Sequences are clipped to the visible window; those wholly outside it are skipped.
            if (end <= _visibleStart || start >= _visibleEnd)
            {
                continue;
            }

            if (start < _visibleStart)
            {
                start = _visibleStart;
            }

            if (end > _visibleEnd)
            {
                end = _visibleEnd;
            }

            var x = TimeToX(start, left, timelineWidth);
            var rightX = TimeToX(end, left, timelineWidth);
            // A 2 dp minimum width keeps very short recordings visible at wide zoom levels.
            var width = Math.Max(Dp(2), rightX - x);

            var rect = new RectF(x, trackY - Dp(11), x + width, trackY + Dp(11));
            canvas.DrawRoundRect(rect, Dp(3), Dp(3), _sequencePaint);
        }
    }

    private void DrawTicks(Canvas canvas, float left, float timelineWidth, float trackY, float centerX)
    {
        var majorStep = GetMajorStep(VisibleDuration);
        // Minor ticks split each major step into five, for example a 1 h major step gives
        // 12-minute minor ticks.
        var minorStep = TimeSpan.FromTicks(Math.Max(1L, majorStep.Ticks / 5L));

        DrawMinorTicks(canvas, left, timelineWidth, trackY, minorStep);
        DrawMajorTicks(canvas, left, timelineWidth, trackY, centerX, majorStep);
    }

    private void DrawMinorTicks(Canvas canvas, float left, float timelineWidth, float trackY, TimeSpan step)
    {
        // Starts at the step boundary at or before the window start, so ticks fall on whole clock
        // multiples; earlier ticks are then skipped by the check below.
        var first = AlignToStep(_visibleStart, step);

        for (var time = first; time <= _visibleEnd; time = SafeAdd(time, step))
        {
            if (time >= _visibleStart)
            {
                var x = TimeToX(time, left, timelineWidth);
                canvas.DrawLine(x, trackY - Dp(5), x, trackY + Dp(5), _minorTickPaint);
            }

            // SafeAdd saturates at MaxValue, so without this break the loop condition could stay
            // true forever.
            if (time > DateTime.MaxValue - step)
            {
                break;
            }
        }
    }

    private void DrawMajorTicks(Canvas canvas, float left, float timelineWidth, float trackY, float centerX, TimeSpan step)
    {
        // Labels are skipped when they would cross the track edges, cover the centre marker area,
        // or come within 8 dp of the previous label.
        var first = AlignToStep(_visibleStart, step);
        var right = left + timelineWidth;
        var previousLabelRight = float.NegativeInfinity;

        for (var time = first; time <= _visibleEnd; time = SafeAdd(time, step))
        {
            if (time < _visibleStart)
            {
                continue;
            }

            var x = TimeToX(time, left, timelineWidth);
            canvas.DrawLine(x, trackY - Dp(11), x, trackY + Dp(11), _majorTickPaint);

            var label = time.ToString("HH:mm:ss");
            var measuredWidth = _textPaint.MeasureText(label);
            // A 78 dp minimum width keeps spacing steady even when the measured text is narrower.
            var labelWidth = Math.Max(Dp(78), measuredWidth + Dp(14));
            var labelLeft = x - labelWidth / 2f;
            var labelRight = x + labelWidth / 2f;

            if (labelLeft < left || labelRight > right)
            {
                continue;
            }

            // Keep major tick labels below the timeline. The selected time is already
            // rendered above the playhead, so a tick at the center must skip its label.
            if (Math.Abs(x - centerX) < labelWidth / 2f + Dp(4))
            {
                continue;
            }

            // Minimum horizontal gap between neighbouring labels. If the selected
            // range becomes too narrow, labels may overlap; in that case we skip them
            // instead of clamping them onto each other near the edges.
            if (labelLeft < previousLabelRight + Dp(8))
            {
                continue;
            }

            // The baseline is 25 dp below the track, clearing the 11 dp major tick.
            var labelY = trackY + Dp(25);
            canvas.DrawText(label, x, labelY, _textPaint);
            previousLabelRight = labelRight;

            if (time > DateTime.MaxValue - step)
            {
                break;
            }
        }
    }

    private void DrawCurrentMarker(Canvas canvas, float centerX, float trackY)
    {
        canvas.DrawLine(centerX, trackY - Dp(15), centerX, trackY + Dp(17), _markerPaint);
    }

    /// <summary>
    /// Draws a rounded label ending 6 dp above the track, with a short red stem joining it to the
    /// marker.
    /// </summary>
    private void DrawTimeTooltip(Canvas canvas, float centerX, float trackY)
    {
        var label = _currentTime.ToString("HH:mm:ss");
        var tooltipHeight = Dp(24);
        var tooltipWidth = Math.Max(Dp(66), _tooltipTextPaint.MeasureText(label) + Dp(20));
        var bottom = trackY - Dp(6);
        var top = bottom - tooltipHeight;
        var rect = new RectF(centerX - tooltipWidth / 2f, top, centerX + tooltipWidth / 2f, bottom);

        canvas.DrawRoundRect(rect, Dp(8), Dp(8), _tooltipPaint);

        var metrics = _tooltipTextPaint.GetFontMetrics();
        // Ascent is negative and descent positive, so subtracting half their sum centres the
        // glyphs vertically in the box.
        var textY = rect.CenterY() - (metrics.Ascent + metrics.Descent) / 2f;
        canvas.DrawText(label, centerX, textY, _tooltipTextPaint);
        canvas.DrawLine(centerX, bottom, centerX, bottom + Dp(5), _markerPaint);
    }

    private void SetVisibleDuration(TimeSpan duration)
    {
        duration = ClampVisibleDuration(duration);
        SetVisibleAroundCenter(_currentTime, duration);
    }

    private void RecenterVisibleRange()
    {
        var duration = ClampVisibleDuration(VisibleDuration);
        SetVisibleAroundCenter(_currentTime, duration);
    }

    /// <summary>
    /// Example: 8 h centred on 12:00 gives 08:00–16:00. Near DateTime limits the additions
    /// saturate, so the window can be shorter.
    /// </summary>
    private void SetVisibleAroundCenter(DateTime center, TimeSpan duration)
    {
        duration = ClampVisibleDuration(duration);

        var halfTicks = duration.Ticks / 2L;
        var startTicks = SafeAddTicks(center.Ticks, -halfTicks);
        var endTicks = SafeAddTicks(startTicks, duration.Ticks);

        _visibleStart = new DateTime(startTicks, center.Kind);
        _visibleEnd = new DateTime(endTicks, center.Kind);
    }

    /// <summary>
    /// A non-positive duration maps to the eight-hour default rather than the minimum.
    /// </summary>
    private static TimeSpan ClampVisibleDuration(TimeSpan duration)
    {
        if (duration <= TimeSpan.Zero)
        {
            return DefaultVisibleDuration;
        }

        if (duration < MinVisibleDuration)
        {
            return MinVisibleDuration;
        }

        if (duration > MaxVisibleDuration)
        {
            return MaxVisibleDuration;
        }

        return duration;
    }

    /// <summary>
    /// This is a linear map over the visible window. Example: for 08:00–16:00 over 300 px with left
    /// at 18, 12:00 maps to 18 + 150 = 168. Times outside the window map outside the track.
    /// </summary>
    private float TimeToX(DateTime time, float left, float timelineWidth)
    {
        var totalTicks = Math.Max(1L, VisibleDuration.Ticks);
        var offsetTicks = time.Ticks - _visibleStart.Ticks;
        return left + (float)((double)offsetTicks / totalTicks * timelineWidth);
    }

    /// <summary>
    /// Thresholds are strictly greater-than, giving roughly 3 to 10 major ticks per window. For
    /// example, 8 h maps to 1 h steps, exactly 6 h to 30 min, and 24 h to 3 h.
    /// </summary>
    private static TimeSpan GetMajorStep(TimeSpan duration)
    {
        if (duration.TotalHours > 18) return TimeSpan.FromHours(3);
        if (duration.TotalHours > 10) return TimeSpan.FromHours(2);
        if (duration.TotalHours > 6) return TimeSpan.FromHours(1);
        if (duration.TotalHours > 3) return TimeSpan.FromMinutes(30);
        if (duration.TotalHours > 1) return TimeSpan.FromMinutes(15);
        if (duration.TotalMinutes > 30) return TimeSpan.FromMinutes(10);
        if (duration.TotalMinutes > 15) return TimeSpan.FromMinutes(5);
        if (duration.TotalMinutes > 5) return TimeSpan.FromMinutes(1);
        if (duration.TotalMinutes > 2) return TimeSpan.FromSeconds(30);
        if (duration.TotalMinutes > 1) return TimeSpan.FromSeconds(15);
        if (duration.TotalSeconds > 30) return TimeSpan.FromSeconds(10);
        if (duration.TotalSeconds > 15) return TimeSpan.FromSeconds(5);
        return TimeSpan.FromSeconds(1);
    }

    /// <summary>
    /// Floors to a whole multiple of the step counted from DateTime zero. Steps that divide a day
    /// evenly therefore land on clock times, for example 08:07 with a 15-minute step gives 08:00.
    /// </summary>
    private static DateTime AlignToStep(DateTime time, TimeSpan step)
    {
        if (step <= TimeSpan.Zero)
        {
            return time;
        }

        var stepTicks = step.Ticks;
        var alignedTicks = time.Ticks / stepTicks * stepTicks;
        return new DateTime(alignedTicks, time.Kind);
    }

    /// <summary>
    /// Returns 0 for out-of-range indices; callers treat a distance of 0 or less as no usable
    /// pinch.
    /// </summary>
    private static float GetDistance(MotionEvent e, int firstIndex, int secondIndex)
    {
        if (firstIndex < 0 || secondIndex < 0 || firstIndex >= e.PointerCount || secondIndex >= e.PointerCount)
        {
            return 0f;
        }

        var dx = e.GetX(secondIndex) - e.GetX(firstIndex);
        var dy = e.GetY(secondIndex) - e.GetY(firstIndex);
        return MathF.Sqrt(dx * dx + dy * dy);
    }
    private static DateTime Clamp(DateTime value, DateTime min, DateTime max)
    {
        if (value < min) return min;
        if (value > max) return max;
        return value;
    }

    private static DateTime SafeAdd(DateTime value, TimeSpan offset)
    {
        var ticks = SafeAddTicks(value.Ticks, offset.Ticks);
        return new DateTime(ticks, value.Kind);
    }

    /// <summary>
    /// Saturates at the DateTime tick limits instead of overflowing, which would make the DateTime
    /// constructor throw.
    /// </summary>
    private static long SafeAddTicks(long ticks, long offset)
    {
        if (offset > 0 && ticks > DateTime.MaxValue.Ticks - offset)
        {
            return DateTime.MaxValue.Ticks;
        }

        if (offset < 0 && ticks < DateTime.MinValue.Ticks - offset)
        {
            return DateTime.MinValue.Ticks;
        }

        return ticks + offset;
    }

    /// <summary>
    /// Converts density-independent units to pixels, falling back to a scale of 1 when display
    /// metrics are unavailable.
    /// </summary>
    private float Dp(float value) => value * (Resources?.DisplayMetrics?.Density ?? 1f);
    private float Sp(float value) => value * (Resources?.DisplayMetrics?.ScaledDensity ?? 1f);
}
