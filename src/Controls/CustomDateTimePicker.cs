/*
 * Builds a date-and-time picker from three rows: a header with month paging buttons, a fixed 6×7
 * grid of day buttons under a row of weekday names, and a free-text time entry. The date and the
 * time are kept apart in _selectedDate and _selectedTime, and are joined only when
 * SelectedDateTime is read. Every change ends in Refresh: a day tap, paging, new archive dates or
 * a new selection. Refresh relabels and recolors all 42 cells from VisibleMonthStart, the
 * culture's first weekday and the marked-date set. Paging moves only the visible month; the
 * selected date stays where it was.
 */
using System.Globalization;

namespace MobileClientV2.Controls
{
    /// <summary>
    /// A month calendar whose days with recordings are marked, and the time of day typed as
    /// HH:mm:ss. Paging the month raises VisibleMonthChanged with the new month's first day.
    /// </summary>
    public class CustomDateTimePicker : ContentView
    {
        private readonly Label _monthLabel = new() { FontSize = 16, FontAttributes = FontAttributes.Bold, HorizontalTextAlignment = TextAlignment.Center, VerticalTextAlignment = TextAlignment.Center };
        private readonly Label[] _weekDayLabels = new Label[7];
        /// <summary>
        /// Six rows of seven always cover a month: the first day sits at most 6 cells in, and 6 +
        /// 31 = 37 fits in 42.
        /// </summary>
        private readonly Button[] _dayButtons = new Button[42];
        private readonly Label _timeLabel = new() { VerticalTextAlignment = TextAlignment.Center };
        private readonly Entry _timeEntry = new() { Placeholder = "00:00:00" };
        /// <summary>
        /// Holds dates only, with the time stripped, so Contains matches the midnight values that
        /// CellDate returns.
        /// </summary>
        private readonly HashSet<DateTime> _archiveDates = [];
        private DateTime _selectedDate = DateTime.Today;
        private TimeSpan _selectedTime;

        public event Action<DateTime>? VisibleMonthChanged;

        public DateTime VisibleMonthStart { get; private set; } = new(DateTime.Today.Year, DateTime.Today.Month, 1);

        public DateTime SelectedDateTime
        {
            get => _selectedDate.Add(_selectedTime);
            // Does not move VisibleMonthStart, so a value in another month is stored but no cell
            // is highlighted until that month is paged to. InitializeSelection moves both.
            set
            {
                _selectedDate = value.Date;
                // Drops fractional seconds: 14:05:09.750 is stored as 14:05:09.
                _selectedTime = TimeSpan.FromSeconds(Math.Floor(value.TimeOfDay.TotalSeconds));
                // Writing the entry raises TextChanged, which parses the same HH:mm:ss text back
                // into _selectedTime.
                _timeEntry.Text = value.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
                Refresh();
            }
        }

        public CustomDateTimePicker()
        {
            var previous = new Button { Text = "‹", FontSize = 20, Padding = 0 };
            var next = new Button { Text = "›", FontSize = 20, Padding = 0 };
            previous.Clicked += (_, _) => PageMonth(-1);
            next.Clicked += (_, _) => PageMonth(1);

            var header = new Grid { ColumnDefinitions = Columns(44, GridLength.Star, 44) };
            header.Add(previous, 0);
            header.Add(_monthLabel, 1);
            header.Add(next, 2);

            var days = new Grid { ColumnDefinitions = Columns(Enumerable.Repeat(GridLength.Star, 7).ToArray()), RowSpacing = 4, ColumnSpacing = 4 };
            for (var i = 0; i < 7; i++)
            {
                _weekDayLabels[i] = new Label { FontSize = 12, HorizontalTextAlignment = TextAlignment.Center };
                _weekDayLabels[i].SetDynamicResource(Label.TextColorProperty, "FontMuted");
                days.Add(_weekDayLabels[i], i, 0);
            }
            for (var i = 0; i < _dayButtons.Length; i++)
            {
                // Copies the loop variable so each handler captures its own cell index instead of
                // the shared counter.
                var index = i;
                _dayButtons[i] = new Button { FontSize = 14, Padding = 0, HeightRequest = 40, CornerRadius = 20 };
                _dayButtons[i].Clicked += (_, _) =>
                {
                    // Only the date changes; the typed time is kept.
                    _selectedDate = CellDate(index);
                    Refresh();
                };
                // Row 0 holds the weekday names, so cell i sits in column i % 7 and row i / 7 + 1;
                // cell 15 lands in column 1, row 3.
                days.Add(_dayButtons[i], i % 7, i / 7 + 1);
            }

            _timeEntry.TextChanged += (_, e) =>
            {
                // Text that fails to parse, is negative or reaches a whole day leaves the previous
                // time in place; "1" parses as one day and is rejected.
                if (TimeSpan.TryParse(e.NewTextValue, CultureInfo.InvariantCulture, out var time) && time >= TimeSpan.Zero && time.TotalDays < 1)
                    _selectedTime = time;
            };
            var timeRow = new Grid { ColumnDefinitions = Columns(GridLength.Auto, GridLength.Star), ColumnSpacing = 10 };
            timeRow.Add(_timeLabel, 0);
            timeRow.Add(_timeEntry, 1);

            Content = new VerticalStackLayout { Spacing = 8, Children = { header, days, timeRow } };
            // Runs last, once the entry and all labels exist, because the setter writes the entry
            // and calls Refresh.
            SelectedDateTime = DateTime.Now;
        }

        public void InitializeSelection(DateTime dateTime)
        {
            VisibleMonthStart = new DateTime(dateTime.Year, dateTime.Month, 1);
            SelectedDateTime = dateTime;
        }

        public void SetArchiveDates(IReadOnlyCollection<DateTime> dates)
        {
            // Adds to the existing set rather than replacing it; ClearArchiveDates empties it.
            // Several times on one day collapse onto a single date.
            _archiveDates.UnionWith(dates.Select(date => date.Date));
            Refresh();
        }

        public void ClearArchiveDates()
        {
            _archiveDates.Clear();
            Refresh();
        }

        private void PageMonth(int months)
        {
            VisibleMonthStart = VisibleMonthStart.AddMonths(months);
            Refresh();
            // Raised after Refresh, so the grid already shows the new month when handlers run.
            VisibleMonthChanged?.Invoke(VisibleMonthStart);
        }

        // The grid starts on the culture's first day of the week, so the month's first day sits in
        // the column of its weekday.
        private DateTime CellDate(int index)
        {
            var firstDay = (int)Localizer.GetCultureInfo().DateTimeFormat.FirstDayOfWeek;
            // Example: with Monday (1) first and a month starting on Thursday (4), (4 - 1 + 7) % 7
            // = 3, so cell 0 is three days before the 1st and cell 3 is the 1st. The + 7 keeps the
            // remainder non-negative when the month starts earlier in enum order, such as on
            // Sunday (0).
            return VisibleMonthStart.AddDays(index - ((int)VisibleMonthStart.DayOfWeek - firstDay + 7) % 7);
        }

        private void Refresh()
        {
            var culture = Localizer.GetCultureInfo();
            _monthLabel.Text = culture.TextInfo.ToTitleCase(VisibleMonthStart.ToString("MMMM yyyy", culture));
            // Labels are read from Localizer on every Refresh, so a culture change shows after the
            // next one.
            _timeLabel.Text = Localizer.GetString("CustomDateTimePicker_Time");
            for (var i = 0; i < 7; i++)
                _weekDayLabels[i].Text = culture.DateTimeFormat.AbbreviatedDayNames[((int)culture.DateTimeFormat.FirstDayOfWeek + i) % 7];

            for (var i = 0; i < _dayButtons.Length; i++)
            {
                var button = _dayButtons[i];
                var day = CellDate(i);
                var marked = _archiveDates.Contains(day);
                // Cells from the previous or next month are hidden but keep their grid slot, so
                // the 1st stays in its weekday column.
                button.IsVisible = day.Month == VisibleMonthStart.Month;
                button.Text = day.Day.ToString(CultureInfo.InvariantCulture);
                button.FontAttributes = marked ? FontAttributes.Bold : FontAttributes.None;
                button.SetDynamicResource(Button.TextColorProperty, marked ? "AccentBlue" : "FontPrimary");
                // Both sides are midnight dates, so the comparison ignores the selected time.
                button.SetDynamicResource(Button.BackgroundColorProperty, day == _selectedDate ? "Primary" : "SurfaceDark");
            }
        }

        private static ColumnDefinitionCollection Columns(params GridLength[] widths) =>
            new(widths.Select(width => new ColumnDefinition(width)).ToArray());
    }
}
