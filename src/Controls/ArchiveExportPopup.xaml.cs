/*
 * Popup view for choosing an archive export window: Show sets the start time, one of five preset
 * buttons sets the duration, and the start and end times are shown as text. EndTime is always
 * derived from StartTime plus Duration, so any change to either goes through UpdateUI to keep the
 * end label current. The Export and Cancel buttons only raise events, and neither hides the popup,
 * so the host reads the time properties and calls Close itself. Label texts come from Localizer
 * and are refreshed on culture changes while the view is loaded.
 */
using Microsoft.Maui.Graphics;
using System;

namespace MobileClientV2.Controls;

public partial class ArchiveExportPopup : ContentView
{
    public event EventHandler? ExportRequested;
    public event EventHandler? CancelRequested;

    /// <summary>
    /// Set only by Show; before the first Show it holds default(DateTime).
    /// </summary>
    public DateTime StartTime { get; private set; }
    /// <summary>
    /// Derived rather than stored, e.g. a start of 10:00:00 with the 3-minute button gives
    /// 10:03:00.
    /// </summary>
    public DateTime EndTime => StartTime + Duration;
    public TimeSpan Duration { get; private set; } = TimeSpan.FromMinutes(1);

    public ArchiveExportPopup()
    {
        InitializeComponent();

        // Инициализация текущей локализации
        ExportTitleLabel.Text = Localizer.GetString("ArchiveExportPopup_ExportTitle");
        ExportStartLabel.Text = Localizer.GetString("ArchiveExportPopup_ExportStart");
        ExportDurationLabel.Text = Localizer.GetString("ArchiveExportPopup_ExportDuration");
        ExportDuration30secLabel.Text = Localizer.GetString("ArchiveExportPopup_Export30sec");
        ExportDuration1minLabel.Text = Localizer.GetString("ArchiveExportPopup_Export1min");
        ExportDuration3minLabel.Text = Localizer.GetString("ArchiveExportPopup_Export3min");
        ExportDuration5minLabel.Text = Localizer.GetString("ArchiveExportPopup_Export5min");
        ExportDuration10minLabel.Text = Localizer.GetString("ArchiveExportPopup_Export10min");
        ExportEndLabel.Text = Localizer.GetString("ArchiveExportPopup_ExportEnd");
        ExportCancelLabel.Text = Localizer.GetString("Common_Cancel");
        ExportOkLabel.Text = Localizer.GetString("Common_Ok");

        // Подписка на смену языка
        Localizer.CultureChanged += Localizer_CultureChanged;
        // Dropped while the popup is out of the window, so a closed page is not kept by the static
        // event; on return it subscribes again and applies a change it missed.
        Unloaded += (_, _) => Localizer.CultureChanged -= Localizer_CultureChanged;
        Loaded += (_, _) =>
        {
            // The constructor has already subscribed, so removing first keeps the first Loaded
            // from attaching the handler twice.
            Localizer.CultureChanged -= Localizer_CultureChanged;
            Localizer.CultureChanged += Localizer_CultureChanged;
            Localizer_CultureChanged(this, EventArgs.Empty);
        };
    }

    // Явный метод показа
    public void Show(DateTime start)
    {
        StartTime = start;
        // Every Show resets to one minute, so a duration picked on an earlier opening is not
        // carried over.
        Duration = TimeSpan.FromMinutes(1);
        UpdateUI();
        this.IsVisible = true;
    }

    // Явный метод скрытия
    public void Close()
    {
        this.IsVisible = false;
    }

    /// <summary>
    /// Shared by all five duration buttons; refreshing the UI here keeps the end label matched to
    /// the new duration.
    /// </summary>
    private void SetDuration(TimeSpan duration)
    {
        Duration = duration;
        UpdateUI();
    }

    private void Localizer_CultureChanged(object? sender, EventArgs e)
    {
        ExportTitleLabel.Text = Localizer.GetString("ArchiveExportPopup_ExportTitle");
        ExportStartLabel.Text = Localizer.GetString("ArchiveExportPopup_ExportStart");
        ExportDurationLabel.Text = Localizer.GetString("ArchiveExportPopup_ExportDuration");
        ExportDuration30secLabel.Text = Localizer.GetString("ArchiveExportPopup_Export30sec");
        ExportDuration1minLabel.Text = Localizer.GetString("ArchiveExportPopup_Export1min");
        ExportDuration3minLabel.Text = Localizer.GetString("ArchiveExportPopup_Export3min");
        ExportDuration5minLabel.Text = Localizer.GetString("ArchiveExportPopup_Export5min");
        ExportDuration10minLabel.Text = Localizer.GetString("ArchiveExportPopup_Export10min");
        ExportEndLabel.Text = Localizer.GetString("ArchiveExportPopup_ExportEnd");
        ExportCancelLabel.Text = Localizer.GetString("Common_Cancel");
        ExportOkLabel.Text = Localizer.GetString("Common_Ok");
    }

    private void UpdateUI()
    {
        // Uses a fixed day.month.year pattern with seconds, so the shown order does not follow the
        // chosen language.
        StartTimeLabel.Text = StartTime.ToString("dd.MM.yyyy HH:mm:ss");
        EndTimeLabel.Text = EndTime.ToString("dd.MM.yyyy HH:mm:ss");
    }

    private void OnDuration30SecClicked(object sender, EventArgs e) => SetDuration(TimeSpan.FromSeconds(30));
    private void OnDuration1MinClicked(object sender, EventArgs e) => SetDuration(TimeSpan.FromMinutes(1));
    private void OnDuration3MinClicked(object sender, EventArgs e) => SetDuration(TimeSpan.FromMinutes(3));
    private void OnDuration5MinClicked(object sender, EventArgs e) => SetDuration(TimeSpan.FromMinutes(5));
    private void OnDuration10MinClicked(object sender, EventArgs e) => SetDuration(TimeSpan.FromMinutes(10));

    private void OnExportClicked(object sender, EventArgs e)
    {
        // Raising the event neither closes the popup nor checks the times; the handler decides
        // both.
        ExportRequested?.Invoke(this, EventArgs.Empty);
    }

    private void OnCancelTapped(object sender, EventArgs e)
    {
        CancelRequested?.Invoke(this, EventArgs.Empty);
    }
}
