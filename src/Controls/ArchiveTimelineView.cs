/*
 * Draws a horizontal time track for one range (a single day by default) with a fixed red marker at
 * the middle showing the current time, blue bars for recorded sequences, and labelled major and
 * minor ticks. The visible window is kept centered on _currentTime: each change to it goes through
 * RecenterVisibleRange or SetVisibleDuration. Zoom changes only the window's length, kept between
 * 5 seconds and the smaller of the total range and 24 hours. The window is not clipped to the
 * total range, so near the range edges part of the track lies outside it. One finger scrubs the
 * center and two fingers pinch-zoom.
 */
using Microsoft.Maui.Graphics;
using MobileClientV2.Models;

namespace MobileClientV2.Controls
{
    /// <summary>
    /// The view is its own IDrawable, so Draw reads the same fields that the touch handlers and
    /// public methods change.
    /// </summary>
    public class ArchiveTimelineView : GraphicsView, IDrawable
    {
        /// <summary>
        /// Raised by the CurrentTime setter, by Move, and when a scrub that actually moved ends. It
        /// is not raised on each drag step or by SetCurrentTimeSilently.
        /// </summary>
        public event EventHandler<DateTime>? CurrentTimeChanged;
        public event EventHandler? ScrubStarted;
        /// <summary>
        /// Raised on every drag step that moves the center once the pan tolerance is passed. It
        /// carries the clamped new center.
        /// </summary>
        public event EventHandler<DateTime>? CenterTimePreviewChanged;
        /// <summary>
        /// Raised together with CurrentTimeChanged when a moved scrub ends, is cancelled, or is
        /// taken over by a pinch.
        /// </summary>
        public event EventHandler<DateTime>? ScrubCompleted;

        private const double HorizontalPadding = 16;
        private const double MinVisibleSeconds = 5;
        /// <summary>
        /// Horizontal pixels the finger must travel from touch-down before a drag is treated as a
        /// scrub.
        /// </summary>
        private const float PanStartTolerance = 3f;
        private const float SecondLabelWidth = 76;
        private const float TickLabelWidth = 76;
        private const float TickLabelHeight = 18;
        private const float TickLabelGap = 4;
        private const float TooltipHeight = 24;
        private const float TooltipHorizontalPadding = 10;
        private const float TooltipBottomGap = 6;
        private static readonly TimeSpan DefaultVisibleDuration =
            TimeSpan.FromHours(8);
        private static readonly TimeSpan MaxVisibleDuration =
            TimeSpan.FromHours(24);

        /// <summary>
        /// Bounds of the total range, inclusive at both ends. Every current time is clamped into
        /// them.
        /// </summary>
        private DateTime _totalStart;
        private DateTime _totalEnd;

        /// <summary>
        /// Visible window. It is rebuilt around _currentTime rather than being moved independently.
        /// </summary>
        private DateTime _visibleStart;
        private DateTime _visibleEnd;
        private DateTime _currentTime;

        private PointF _startTouch;
        private PointF _lastTouch;
        /// <summary>
        /// Center time captured when a pan begins. Each drag step offsets this snapshot by the
        /// total finger travel since _startTouch, so rounding from earlier steps does not build up.
        /// </summary>
        private DateTime _interactionCenterTime;

        private bool _isPanning;
        private bool _isPinching;
        private bool _panMoved;
        /// <summary>
        /// Set once ScrubStarted has fired for the current pan. Later end, cancel and pinch paths
        /// use it to decide whether a completion must be reported.
        /// </summary>
        private bool _scrubStartedRaised;
        private float _pinchStartDistance;
        /// <summary>
        /// Window length when the pinch began. Pinch ratios are applied to this value, not to the
        /// previous step's length.
        /// </summary>
        private TimeSpan _pinchStartVisibleDuration;

        public bool IsUserInteracting { get; private set; }

        public DateTime CurrentTime
        {
            get => _currentTime;
            set

            {
                // Clamps into the range, then recenters with the current length, so the setter
                // pans the view without zooming it.
                var clampedValue = Clamp(value, _totalStart, _totalEnd);
                _currentTime = clampedValue;
                RecenterVisibleRange();

                CurrentTimeChanged?.Invoke(this, _currentTime);
                Invalidate();
            }
        }

        /// <summary>
        /// Same value as CurrentTime, because the window is always built around it.
        /// </summary>
        public DateTime CenterTime => _currentTime;

        public DateTime VisibleStart => _visibleStart;

        public DateTime VisibleEnd => _visibleEnd;

        public TimeSpan VisibleDuration => _visibleEnd - _visibleStart;

        /// <summary>
        /// The tooltip appears only during a one-finger scrub that has passed the tolerance and
        /// moved. It never appears during a pinch.
        /// </summary>
        private bool IsTimeTooltipVisible => _isPanning && _scrubStartedRaised && _panMoved && !_isPinching;

        private List<ArchiveSequence> _sequences = new();

        /// <summary>
        /// Fixed palette. _tooltipBackground matches _background.
        /// </summary>
        private readonly Color _background = Color.FromArgb("#10161D");
        private readonly Color _track = Color.FromArgb("#314253");
        private readonly Color _tick = Color.FromArgb("#7E91A6");
        private readonly Color _text = Color.FromArgb("#D0E1F4");
        private readonly Color _muted = Color.FromArgb("#9E9E9E");
        private readonly Color _accent = Color.FromArgb("#FF3B3B");
        private readonly Color _recordSegment = Color.FromArgb("#5DAEFF");
        private readonly Color _tooltipBackground = Color.FromArgb("#10161D");
        private readonly Color _tooltipText = Color.FromArgb("#F2F6FA");

        public ArchiveTimelineView()
        {
            // Routes GraphicsView drawing to this class's Draw method.
            Drawable = this;

            HeightRequest = 86;
            BackgroundColor = Colors.Transparent;

            // Sets up the range and window before any touch handler or Draw can run.
            SetDay(DateTime.Today);
            StartInteraction += OnStartInteraction;
            DragInteraction += OnDragInteraction;
            EndInteraction += OnEndInteraction;
            CancelInteraction += OnCancelInteraction;
        }

        public void SetDay(DateTime date)
        {
            _totalStart = date.Date;
            // The end is the last tick of the day (23:59:59.9999999), so the next midnight is
            // excluded.
            _totalEnd = date.Date.AddDays(1).AddTicks(-1);

            // For today the view starts centered on the current clock time. For any other day it
            // starts at noon.
            var initialCenter = date.Date == DateTime.Today
                ? DateTime.Now
                : date.Date.AddHours(12);

            _currentTime = Clamp(initialCenter, _totalStart, _totalEnd);

            var totalDuration = _totalEnd - _totalStart;
            // A day is just under 24 hours, which is longer than 8 hours, so a day starts with 8
            // hours visible.
            var initialVisibleDuration = totalDuration < DefaultVisibleDuration
                ? totalDuration
                : DefaultVisibleDuration;

            SetVisibleDuration(initialVisibleDuration);
            Invalidate();
        }

        public void SetRange(
            DateTime totalStart,
            DateTime totalEnd,
            DateTime centerTime,
            TimeSpan? visibleDuration = null)
        {
            // An empty or reversed range is ignored, and all state stays as it was.
            if (totalEnd <= totalStart)
                return;

            _totalStart = totalStart;
            _totalEnd = totalEnd;
            _currentTime = Clamp(centerTime, _totalStart, _totalEnd);
            // If no length is given, the default is 8 hours, or the whole range if that is
            // shorter.
            var initialVisibleDuration = visibleDuration ?? GetDefaultVisibleDuration(totalStart, totalEnd);
            SetVisibleDuration(initialVisibleDuration);
            Invalidate();
        }

        /// <summary>
        /// Asks for the whole range, capped at 24 hours. The window stays centered on the current
        /// time, so it covers the range exactly only when the current time is at its middle.
        /// </summary>
        public void ShowFullDay()
        {
            var duration = _totalEnd - _totalStart;
            SetVisibleDuration(duration);
            Invalidate();
        }

        public void ZoomIn()
        {
            // ZoomBy divides the length by the scale. Because 0.625 is 1/1.6, zooming in then out
            // restores the length unless a limit was hit: 8 h becomes 5 h and then 8 h again.
            ZoomBy(1.6);
        }

        public void ZoomOut()
        {
            ZoomBy(0.625);
        }

        public void Move(TimeSpan offset)
        {
            // SafeAdd saturates instead of overflowing, and the result is then clamped into the
            // range.
            var newTime = Clamp(
                SafeAdd(_currentTime, offset),
                _totalStart,
                _totalEnd);

            _currentTime = newTime;
            RecenterVisibleRange();

            CurrentTimeChanged?.Invoke(this, _currentTime);
            Invalidate();
        }

        public void SetSequences(IEnumerable<ArchiveSequence>? sequences)
        {
            // Drops sequences of zero or negative length and sorts the rest by start. A null
            // argument gives an empty list.
            _sequences = sequences
                ?.Where(sequence => sequence.RecordEnd > sequence.RecordStart)
                .OrderBy(sequence => sequence.RecordStart)
                .ToList()
                ?? new List<ArchiveSequence>();

            Invalidate();
        }

        /// <summary>
        /// Same as the CurrentTime setter but raises no event, so CurrentTimeChanged handlers are
        /// not called.
        /// </summary>
        public void SetCurrentTimeSilently(DateTime time, bool ensureVisible = false)
        {
            _currentTime = Clamp(time, _totalStart, _totalEnd);
            RecenterVisibleRange();
            Invalidate();
        }

        private void OnStartInteraction(object? sender, TouchEventArgs e)
        {
            // An event with no touches changes nothing, including IsUserInteracting.
            if (e.Touches.Length == 0)
                return;

            IsUserInteracting = true;

            // Two or more fingers at touch-down go straight into a pinch using the first two
            // touches.
            if (e.Touches.Length >= 2)
            {
                StartPinch(e.Touches[0], e.Touches[1]);
                return;
            }

            _isPanning = true;
            _isPinching = false;
            _panMoved = false;
            _scrubStartedRaised = false;
            _startTouch = e.Touches[0];
            _lastTouch = _startTouch;
            _interactionCenterTime = _currentTime;
        }

        private void OnDragInteraction(object? sender, TouchEventArgs e)
        {
            // With no width there is no way to convert pixels to time.
            if (Width <= 0)
                return;

            if (e.Touches.Length >= 2)
            {
                // A second finger landing during a drag switches to a pinch. StartPinch first
                // completes any moved scrub.
                if (!_isPinching)
                {
                    StartPinch(e.Touches[0], e.Touches[1]);
                }
                UpdatePinch(e.Touches[0], e.Touches[1]);
                return;
            }

            if (e.Touches.Length != 1)
                return;

            var point = e.Touches[0];

            // Returning from a pinch to one finger restarts the pan at this point without moving.
            // Otherwise the center would jump by the distance from the original touch-down.
            if (_isPinching)
            {
                _isPinching = false;
                _isPanning = true;
                _panMoved = false;
                _scrubStartedRaised = false;
                _startTouch = point;
                _lastTouch = point;
                _interactionCenterTime = _currentTime;
                return;
            }

            // A drag that arrives without a matching start begins a pan here instead of moving.
            if (!_isPanning)
            {
                _isPanning = true;
                _panMoved = false;
                _scrubStartedRaised = false;
                _startTouch = point;
                _lastTouch = point;
                _interactionCenterTime = _currentTime;
                return;
            }

            var totalDeltaX = point.X - _startTouch.X;

            // Small movements are ignored only before the scrub has started. Afterwards even
            // deltas under 3 px move the center, so the finger can bring it back to its starting
            // time.
            if (Math.Abs(totalDeltaX) < PanStartTolerance && !_scrubStartedRaised)
            {
                _lastTouch = point;
                return;
            }


            if (!_scrubStartedRaised)
            {
                _scrubStartedRaised = true;
                ScrubStarted?.Invoke(this, EventArgs.Empty);
            }

            // Example: Width 360 gives 328 px of track. With 8 h visible (288,000,000,000 ticks)
            // that is about 878,048,780 ticks, roughly 87.8 s, per pixel. A 100 px drag to the
            // right shifts the center about 2 h 26 min earlier, so the track follows the finger.
            double timelineWidth = Math.Max(1.0, Width - HorizontalPadding * 2);
            double ticksPerPixel = VisibleDuration.Ticks / timelineWidth;
            long timeShiftTicks = (long)(-totalDeltaX * ticksPerPixel);
            long centeredTimeTicks = SafeAddTicks(
                _interactionCenterTime.Ticks,
                timeShiftTicks);

            // Keeps the snapshot's DateTimeKind, so the new center compares consistently with the
            // range bounds.
            var centeredTime = new DateTime(
                centeredTimeTicks,
                _interactionCenterTime.Kind);
            _currentTime = Clamp(centeredTime, _totalStart, _totalEnd);

            RecenterVisibleRange();


            _lastTouch = point;
            _panMoved = true;
            // Only the preview event fires while dragging. CurrentTimeChanged waits until the
            // scrub ends.
            CenterTimePreviewChanged?.Invoke(this, _currentTime);
            Invalidate();
        }

        private void OnEndInteraction(object? sender, TouchEventArgs e)
        {
            // Ending a pinch reports nothing, because a pinch changes only the window length.
            if (_isPinching)
            {
                ResetInteraction();
                return;
            }

            // A tap, or a drag that stayed within the tolerance, raises no events.
            if (_isPanning && _panMoved)
            {
                CurrentTimeChanged?.Invoke(this, _currentTime);
                ScrubCompleted?.Invoke(this, _currentTime);
            }

            ResetInteraction();
            Invalidate();
        }

        private void OnCancelInteraction(object? sender, EventArgs e)
        {
            // Unlike the end handler, this also requires that ScrubStarted was raised.
            if (_scrubStartedRaised && _panMoved)
            {
                CurrentTimeChanged?.Invoke(this, _currentTime);
                ScrubCompleted?.Invoke(this, _currentTime);
            }

            ResetInteraction();
            Invalidate();
        }

        private void StartPinch(PointF first, PointF second)
        {
            // Completes a moved scrub before the pinch takes over, so listeners that saw
            // ScrubStarted also get ScrubCompleted.
            if (_scrubStartedRaised && _panMoved)
            {
                CurrentTimeChanged?.Invoke(this, _currentTime);
                ScrubCompleted?.Invoke(this, _currentTime);
            }

            _isPanning = false;
            _isPinching = true;
            _panMoved = false;
            _scrubStartedRaised = false;
            _pinchStartDistance = GetDistance(first, second);

            // A zero distance between the fingers is replaced by 1 so that UpdatePinch never
            // divides by zero.
            if (_pinchStartDistance <= 0)
                _pinchStartDistance = 1;

            _pinchStartVisibleDuration = VisibleDuration;
            Invalidate();
        }

        private void UpdatePinch(PointF first, PointF second)
        {
            var currentDistance = GetDistance(first, second);

            if (currentDistance <= 0 || _pinchStartDistance <= 0)
                return;

            // Fingers moving apart give a ratio above 1 and a shorter window. For example, 100 px
            // growing to 200 px gives a ratio of 2, and 8 h becomes 4 h.
            var ratio = currentDistance / _pinchStartDistance;

            if (ratio <= 0 || double.IsNaN(ratio) || double.IsInfinity(ratio))
                return;

            var minVisibleTicks = TimeSpan.FromSeconds(MinVisibleSeconds).Ticks;
            var maxVisibleTicks = GetMaximumVisibleDuration().Ticks;
            var targetVisibleTicks = (double)_pinchStartVisibleDuration.Ticks / ratio;

            var clampedVisibleTicks = Math.Clamp(
                targetVisibleTicks,
                minVisibleTicks,
                maxVisibleTicks);

            SetVisibleDuration(TimeSpan.FromTicks((long)clampedVisibleTicks));
            Invalidate();
        }

        private void ZoomBy(double scale)
        {
            if (scale <= 0 || double.IsNaN(scale) || double.IsInfinity(scale))
                return;

            var minVisibleTicks = TimeSpan.FromSeconds(MinVisibleSeconds).Ticks;
            var maxVisibleTicks = GetMaximumVisibleDuration().Ticks;
            var targetVisibleTicks = VisibleDuration.Ticks / scale;

            var clampedVisibleTicks = Math.Clamp(
                targetVisibleTicks,
                minVisibleTicks,
                maxVisibleTicks);

            // When the length is already at a limit the clamp returns it unchanged, so nothing is
            // recomputed or redrawn.
            if ((long)clampedVisibleTicks == VisibleDuration.Ticks)
                return;

            SetVisibleDuration(TimeSpan.FromTicks((long)clampedVisibleTicks));
            Invalidate();
        }

        private void SetVisibleDuration(TimeSpan duration)
        {
            // Every length change passes through here, which keeps the window between 5 s and
            // GetMaximumVisibleDuration.
            var minimum = TimeSpan.FromSeconds(MinVisibleSeconds);
            var maximum = GetMaximumVisibleDuration();

            if (duration < minimum)
                duration = minimum;

            if (duration > maximum)
                duration = maximum;

            SetVisibleAroundCenter(_currentTime, duration);
        }

        private void RecenterVisibleRange()
        {
            var duration = VisibleDuration;

            // A window that has never been set, or has zero length, falls back to the default
            // length.
            if (duration <= TimeSpan.Zero)
            {
                duration = GetDefaultVisibleDuration(_totalStart, _totalEnd);
            }

            SetVisibleAroundCenter(_currentTime, duration);
        }

        private void SetVisibleAroundCenter(DateTime center, TimeSpan duration)
        {
            if (duration <= TimeSpan.Zero)
            {
                duration = TimeSpan.FromSeconds(MinVisibleSeconds);
            }

            // Half the length, rounded down, goes before the center. An odd tick count puts one
            // extra tick after it.
            var halfDurationTicks = duration.Ticks / 2;

            // SafeAddTicks saturates at DateTime.MinValue and MaxValue, so a center near those
            // bounds yields a shorter window instead of an exception.
            var startTicks = SafeAddTicks(center.Ticks, -halfDurationTicks);
            var endTicks = SafeAddTicks(startTicks, duration.Ticks);

            if (endTicks > DateTime.MaxValue.Ticks)
            {
                endTicks = DateTime.MaxValue.Ticks;
                startTicks = Math.Max(
                    DateTime.MinValue.Ticks,
                    endTicks - duration.Ticks);
            }

            if (startTicks < DateTime.MinValue.Ticks)
            {
                startTicks = DateTime.MinValue.Ticks;
                endTicks = Math.Min(
                    DateTime.MaxValue.Ticks,
                    startTicks + duration.Ticks);
            }

            _visibleStart = new DateTime(startTicks, center.Kind);
            _visibleEnd = new DateTime(endTicks, center.Kind);
        }

        /// <summary>
        /// The limit is 24 hours, or the total range if shorter. A non-positive range falls back to
        /// 24 hours.
        /// </summary>
        private TimeSpan GetMaximumVisibleDuration()
        {
            var totalDuration = _totalEnd - _totalStart;

            if (totalDuration <= TimeSpan.Zero)
            {
                return MaxVisibleDuration;
            }

            return totalDuration < MaxVisibleDuration
                ? totalDuration
                : MaxVisibleDuration;
        }

        /// <summary>
        /// Same rule as GetMaximumVisibleDuration, using 8 hours.
        /// </summary>
        private static TimeSpan GetDefaultVisibleDuration(
            DateTime totalStart,
            DateTime totalEnd)
        {
            var totalDuration = totalEnd - totalStart;

            if (totalDuration <= TimeSpan.Zero)
            {
                return DefaultVisibleDuration;
            }

            return totalDuration < DefaultVisibleDuration
                ? totalDuration
                : DefaultVisibleDuration;
        }

        public void Draw(ICanvas canvas, RectF dirtyRect)
        {
            canvas.FillColor = _background;
            // The background corner radius reuses TickLabelHeight (18).
            canvas.FillRoundedRectangle(dirtyRect, TickLabelHeight);

            var totalWidth = dirtyRect.Width;
            var height = dirtyRect.Height;

            if (totalWidth <= 0 || height <= 0)
                return;

            var left = (float)HorizontalPadding;
            var right = totalWidth - (float)HorizontalPadding;
            var timelineWidth = MathF.Max(1f, right - left);
            var centerX = totalWidth / 2f;
            // The track sits at 46% of the height, about 39.6 px at the default 86 px.
            var trackY = height * 0.46f;

            canvas.SaveState();
            // Ticks and segments are clipped to the padded track. The marker and tooltip are drawn
            // after RestoreState and so are not clipped.
            canvas.ClipRectangle(left, 0f, timelineWidth, height);

            DrawTrack(canvas, left, right, trackY);
            // Ticks are drawn first, so the recording bars cover them.
            DrawTicks(canvas, left, timelineWidth, trackY, centerX);
            DrawSequences(canvas, left, timelineWidth, trackY);

            canvas.RestoreState();

            DrawCurrentMarker(canvas, centerX, trackY);

            if (IsTimeTooltipVisible)
            {
                DrawTimeTooltip(canvas, totalWidth, centerX, trackY);
            }
        }

        private void DrawTrack(ICanvas canvas, float left, float right, float trackY)
        {
            canvas.StrokeColor = _track;
            canvas.StrokeSize = 5f;
            canvas.DrawLine(left, trackY, right, trackY);
        }

        private void DrawSequences(ICanvas canvas, float left, float timelineWidth, float trackY)
        {
            if (_sequences.Count == 0)
                return;

            canvas.FillColor = _recordSegment.WithAlpha(0.95f);

            foreach (var sequence in _sequences)
            {
                var segmentStart = sequence.RecordStart;
                var segmentEnd = sequence.RecordEnd;

                // Segments entirely outside the window are skipped. The rest are trimmed to the
                // window edges.
                if (segmentEnd < _visibleStart || segmentStart > _visibleEnd)
                    continue;

                if (segmentStart < _visibleStart)
                    segmentStart = _visibleStart;

                if (segmentEnd > _visibleEnd)
                    segmentEnd = _visibleEnd;

                var startX = TimeToX(segmentStart, left, timelineWidth);
                var endX = TimeToX(segmentEnd, left, timelineWidth);
                // A minimum width of 2 px keeps very short recordings visible when zoomed out.
                var width = MathF.Max(2f, endX - startX);

                canvas.FillRoundedRectangle(
                    startX,
                    trackY - 13f,
                    width,
                    26f,
                    4f);
            }
        }

        private void DrawTicks(
            ICanvas canvas,
            float left,
            float timelineWidth,
            float trackY,
            float centerX)
        {
            // The step scales with the window length. For example, 8 h visible gives a 1 h major
            // step and a 12 min minor step.
            var majorStep = GetMajorStep(VisibleDuration);
            var minorStep = GetMinorStep(majorStep);

            DrawMinorTicks(canvas, left, timelineWidth, trackY, minorStep);
            DrawMajorTicks(canvas, left, timelineWidth, trackY, centerX, majorStep);
        }

        private void DrawMajorTicks(
    ICanvas canvas,
    float left,
    float timelineWidth,
    float trackY,
    float centerX,
    TimeSpan step)
        {
            if (step <= TimeSpan.Zero || timelineWidth <= 0)
                return;

            // Aligns down to a multiple of the step counted from tick zero. For steps that divide
            // a day this lands on clock boundaries, such as whole hours.
            var start = AlignToStep(_visibleStart, step);
            var viewportRight = left + timelineWidth;
            var previousLabelRight = float.NegativeInfinity;

            for (var time = start; time <= _visibleEnd; time = SafeAdd(time, step))
            {
                // The aligned first tick can fall just before the window, so it is skipped.
                if (time < _visibleStart)
                    continue;

                var x = TimeToX(time, left, timelineWidth);

                canvas.StrokeColor = _tick;
                canvas.StrokeSize = 1f;
                canvas.DrawLine(x, trackY - 13f, x, trackY + 13f);

                var labelWidth = GetTickLabelWidth(time, step);
                labelWidth = MathF.Min(labelWidth, timelineWidth);

                var maximumLabelLeft = MathF.Max(
                    left,
                    viewportRight - labelWidth);

                // Slides the label so it stays inside the track at both ends.
                var labelLeft = Math.Clamp(
                    x - labelWidth / 2f,
                    left,
                    maximumLabelLeft);

                var labelRight = labelLeft + labelWidth;

                // The tick line is still drawn, but its label is hidden where it would collide
                // with the center marker.
                if (MathF.Abs(x - centerX) < labelWidth / 2f + TickLabelGap)
                {
                    continue;
                }

                // Hides a label that would overlap the last one drawn. Labels are placed left to
                // right, so earlier ticks win.
                if (labelLeft < previousLabelRight + TickLabelGap)
                {
                    continue;
                }

                canvas.FontSize = 11f;
                canvas.FontColor = _muted;

                canvas.DrawString(
                    FormatTick(time, step),
                    labelLeft,
                    trackY + TickLabelHeight,
                    labelWidth,
                    TickLabelHeight,
                    HorizontalAlignment.Center,
                    VerticalAlignment.Top);

                previousLabelRight = labelRight;

                // SafeAdd saturates at MaxValue, so without this break a window ending at MaxValue
                // would repeat the same tick forever.
                if (time > DateTime.MaxValue - step)
                    break;
            }
        }

        private void DrawMinorTicks(
            ICanvas canvas,
            float left,
            float timelineWidth,
            float trackY,
            TimeSpan step)
        {
            if (step <= TimeSpan.Zero)
                return;

            var start = AlignToStep(_visibleStart, step);

            for (var time = start; time <= _visibleEnd; time = SafeAdd(time, step))
            {
                if (time < _visibleStart)
                    continue;

                var x = TimeToX(time, left, timelineWidth);

                canvas.StrokeColor = _tick.WithAlpha(0.35f);
                canvas.StrokeSize = 1f;
                canvas.DrawLine(x, trackY - 6f, x, trackY + 6f);

                // Same guard as in DrawMajorTicks.
                if (time > DateTime.MaxValue - step)
                    break;
            }
        }

        private void DrawCurrentMarker(ICanvas canvas, float centerX, float trackY)
        {
            canvas.StrokeColor = _accent.WithAlpha(0.9f);
            canvas.StrokeSize = 2f;
            canvas.DrawLine(centerX, trackY - 17f, centerX, trackY + 19f);
        }

        private void DrawTimeTooltip(
            ICanvas canvas,
            float totalWidth,
            float centerX,
            float trackY)
        {
            var text = _currentTime.ToString("HH:mm:ss");
            var textSize = canvas.GetStringSize(
                text,
                Microsoft.Maui.Graphics.Font.Default,
                11f);

            // The width is measured from the text, with 10 px of padding on each side and a
            // minimum of 66 px.
            var tooltipWidth = Math.Clamp(
                textSize.Width + 2 * TooltipHorizontalPadding,
                66f,
                totalWidth - TooltipHeight);

            // Keeps the tooltip at least 12 px from both view edges, even when that moves it off
            // the marker.
            var tooltipLeft = Math.Clamp(
                centerX - tooltipWidth / 2f,
                12f,
                totalWidth - tooltipWidth - 12f);

            // The tooltip is placed 6 px above the track.
            var tooltipTop = trackY - TooltipHeight - TooltipBottomGap;

            canvas.FillColor = _tooltipBackground;
            canvas.FillRoundedRectangle(
                tooltipLeft,
                tooltipTop,
                tooltipWidth,
                TooltipHeight,
                8f);

            canvas.FontColor = _tooltipText;
            canvas.FontSize = 11f;
            canvas.DrawString(
                text,
                tooltipLeft,
                tooltipTop,
                tooltipWidth,
                TooltipHeight,
                HorizontalAlignment.Center,
                VerticalAlignment.Center);

            canvas.FillColor = _accent.WithAlpha(0.9f);
            // A 2 by 5 px stem links the tooltip to the marker below it.
            canvas.FillRectangle(centerX - 1f, tooltipTop + TooltipHeight, 2f, 5f);
        }

        private float TimeToX(
            DateTime time,
            float left,
            float timelineWidth)
        {
            // Forcing the duration to at least 1 tick avoids division by zero. Times outside the
            // window map outside the track and are hidden by the clip.
            var duration = Math.Max(1, VisibleDuration.Ticks);
            var offset = time.Ticks - _visibleStart.Ticks;
            return left + (float)((double)offset / duration * timelineWidth);
        }

        private static TimeSpan GetMajorStep(TimeSpan duration)
        {
            if (duration.TotalDays > 14)
                return TimeSpan.FromDays(2);

            if (duration.TotalDays > 7)
                return TimeSpan.FromDays(1);

            if (duration.TotalDays > 3)
                return TimeSpan.FromHours(12);

            if (duration.TotalHours > 36)
                return TimeSpan.FromHours(6);

            if (duration.TotalHours > 18)
                return TimeSpan.FromHours(3);

            if (duration.TotalHours > 10)
                return TimeSpan.FromHours(2);

            if (duration.TotalHours > 6)
                return TimeSpan.FromHours(1);

            if (duration.TotalHours > 3)
                return TimeSpan.FromMinutes(30);

            if (duration.TotalHours > 1)
                return TimeSpan.FromMinutes(15);

            if (duration.TotalMinutes > 30)
                return TimeSpan.FromMinutes(10);

            if (duration.TotalMinutes > 15)
                return TimeSpan.FromMinutes(5);

            if (duration.TotalMinutes > 5)
                return TimeSpan.FromMinutes(1);

            if (duration.TotalMinutes > 2)
                return TimeSpan.FromSeconds(30);

            if (duration.TotalMinutes > 1)
                return TimeSpan.FromSeconds(15);

            if (duration.TotalSeconds > 30)
                return TimeSpan.FromSeconds(10);

            if (duration.TotalSeconds > 15)
                return TimeSpan.FromSeconds(5);

            return TimeSpan.FromSeconds(1);
        }

        private static TimeSpan GetMinorStep(TimeSpan majorStep)
        {
            // The minor step is a fifth of the major step. For example, 1 h gives 12 min and 1 s
            // gives 200 ms.
            var minorStepTicks = majorStep.Ticks / 5;

            if (minorStepTicks <= 0)
                return TimeSpan.Zero;

            return TimeSpan.FromTicks(minorStepTicks);
        }

        private static float GetTickLabelWidth(DateTime time, TimeSpan step)
        {
            return TickLabelWidth;
        }

        private static string FormatTick(DateTime time, TimeSpan step)
        {
            return time.ToString("HH:mm:ss");
        }

        private static DateTime AlignToStep(DateTime time, TimeSpan step)
        {
            if (step <= TimeSpan.Zero)
                return time;

            // Integer division floors the non-negative tick count. With a 1 h step, 09:47 becomes
            // 09:00.
            var aligned = time.Ticks / step.Ticks * step.Ticks;
            return new DateTime(aligned, time.Kind);
        }

        /// <summary>
        /// Inclusive at both ends: a value equal to min or max is returned unchanged.
        /// </summary>
        private static DateTime Clamp(DateTime value, DateTime min, DateTime max)
        {
            if (value < min)
                return min;

            if (value > max)
                return max;

            return value;
        }

        private static float GetDistance(PointF first, PointF second)
        {
            var deltaX = second.X - first.X;
            var deltaY = second.Y - first.Y;
            return MathF.Sqrt(deltaX * deltaX + deltaY * deltaY);
        }

        /// <summary>
        /// Clears every gesture flag but leaves _currentTime and the window as they are, so the
        /// scrubbed position remains.
        /// </summary>
        private void ResetInteraction()
        {
            _isPanning = false;
            _isPinching = false;
            _panMoved = false;
            _scrubStartedRaised = false;
            _pinchStartDistance = 0f;
            IsUserInteracting = false;
        }

        private static DateTime SafeAdd(DateTime value, TimeSpan offset)
        {
            var ticks = SafeAddTicks(value.Ticks, offset.Ticks);
            return new DateTime(ticks, value.Kind);
        }

        /// <summary>
        /// Saturating addition. It returns MaxValue or MinValue instead of a tick count the
        /// DateTime constructor would reject.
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
    }
}
