/*
 * Shows a modal date-and-time picker overlay and gives the caller a task that completes with the
 * chosen value, or with null on Cancel, an overlay tap or the back button. Only one session runs
 * at a time: a pending _tcs marks the popup as open, and a second Show call gets back the same
 * task. While the popup is open, each visible month starts a load through ArchiveDatesProvider. A
 * version counter and a cancellation source let only the newest load, for the month still on
 * screen, mark dates in the picker. Showing locks the activity to portrait, and completion sets it
 * back to sensor.
 */
using Android.Content.PM;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui;
using Platform = Microsoft.Maui.ApplicationModel.Platform;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using MobileClientV2;
using MobileClientV2.Localization;

namespace MobileClientV2.Controls;

public partial class ArchiveDateTimePickerPopup : ContentView
{
	/// <summary>
	/// Needs both visibility and a pending session, so month changes and back presses are ignored
	/// otherwise.
	/// </summary>
	public bool IsOpen => IsVisible && _tcs != null;
	public Func<DateTime, CancellationToken, Task<IReadOnlyCollection<DateTime>>>? ArchiveDatesProvider { get; set; }

	private TaskCompletionSource<DateTime?>? _tcs;
	private CancellationTokenSource? _archiveDatesLoadCts;
	/// <summary>
	/// Bumped by every load start and every cancel; a load that finishes late compares its captured
	/// value against it, and its result is dropped if the two differ.
	/// </summary>
	private long _archiveDatesLoadVersion;

	protected override void OnParentSet()
	{
		base.OnParentSet();

		// Runs cleanup only on detach: it unhooks both handlers and cancels any running load.
		if (Parent != null) return;

		Localizer.CultureChanged -= Localizer_CultureChanged;
		DateTimePicker.VisibleMonthChanged -= OnVisibleMonthChanged;
		CancelArchiveDatesLoading();
	}

	public ArchiveDateTimePickerPopup()
	{
		InitializeComponent();

		OkButton.Clicked += (_, _) => CompletePopup(DateTimePicker.SelectedDateTime);
		CancelButton.Clicked += (_, _) => CompletePopup(null);

		CancelButton.Text = Localizer.GetString("Common_Cancel");
		OkButton.Text = Localizer.GetString("Common_Ok");
		TitleLabel.Text = Localizer.GetString("Common_SelectDateTime");
		Localizer.CultureChanged += Localizer_CultureChanged;
		DateTimePicker.VisibleMonthChanged += OnVisibleMonthChanged;
	}

	private void OnVisibleMonthChanged(DateTime monthStart)
	{
		if (!IsOpen) return;
		_ = LoadArchiveDatesForMonthAsync(monthStart);
	}

	private async Task LoadArchiveDatesForMonthAsync(DateTime month)
	{
		// Cuts the value to midnight on day 1 so the equality checks against VisibleMonthStart
		// match; the 17th at 10:30 becomes the 1st at 00:00 of that month.
		var monthStart = new DateTime(month.Year, month.Month, 1);
		CancelArchiveDatesLoading();

		var cts = new CancellationTokenSource();
		_archiveDatesLoadCts = cts;
		// The cancel above already bumped the counter, so this second bump gives this load the
		// newest value.
		var version = Interlocked.Increment(ref _archiveDatesLoadVersion);

		try
		{
			await MainThread.InvokeOnMainThreadAsync(() =>
			{
				// Clears the old marks only if the picker still shows this month.
				if (DateTimePicker.VisibleMonthStart == monthStart)
				{
					DateTimePicker.ClearArchiveDates();
				}
			});

			if (ArchiveDatesProvider is not null)
			{
				var archiveDates = await ArchiveDatesProvider(monthStart, cts.Token);
				cts.Token.ThrowIfCancellationRequested();

				await MainThread.InvokeOnMainThreadAsync(() =>
				{
					// Checks again on the main thread, because the provider may return after a
					// newer load, a cancel or a close.
					if (cts.IsCancellationRequested || version != Interlocked.Read(ref _archiveDatesLoadVersion) || !IsOpen)
						return;
					if (DateTimePicker.VisibleMonthStart != monthStart)
						return;

					DateTimePicker.SetArchiveDates(archiveDates);
				});
			}
		}
		catch (OperationCanceledException)
		{
		}
		catch (Exception ex)
		{
			// Other failures are only logged, and the month stays cleared.
			Console.WriteLine($"[ARCHIVE CALENDAR] Month loading failed: {ex}");
		}
		finally
		{
			// Clears the field only while it still holds this load's source, so a newer load keeps
			// its own source for cancelling.
			if (ReferenceEquals(_archiveDatesLoadCts, cts))
			{
				_archiveDatesLoadCts = null;
			}
			cts.Dispose();
		}
	}

	private void CancelArchiveDatesLoading()
	{
		Interlocked.Increment(ref _archiveDatesLoadVersion);
		var cts = _archiveDatesLoadCts;
		_archiveDatesLoadCts = null;
		if (cts is null) return;

		try
		{
			// Any exception from Cancel is swallowed so that closing always goes on.
			cts.Cancel();
		}
		catch
		{
		}
	}

	public bool TryCloseFromBackButton()
	{
		if (!IsOpen) return false;
		CompletePopup(null);
		return true;
	}

	public bool TryClose() => TryCloseFromBackButton();

	public Task<DateTime?> ShowForArchiveAsync(DateTime initialDateTime)
	{
		// A repeated call leaves the open session and its selection unchanged.
		if (_tcs != null) return _tcs.Task;

		// Stops callers' continuations from running inline inside TrySetResult on the click
		// handler.
		_tcs = new TaskCompletionSource<DateTime?>(TaskCreationOptions.RunContinuationsAsynchronously);
		TitleLabel.Text = Localizer.GetString("ArchiveDateTimePickerPopup_GoToArchive");
		DateTimePicker.SelectedDateTime = initialDateTime;
		DateTimePicker.InitializeSelection(initialDateTime);
		DateTimePicker.ClearArchiveDates();

		var activity = MainActivity.Instance;
		if (activity != null)
		{
			activity.RequestedOrientation = ScreenOrientation.Portrait;
		}

		InputTransparent = false;
		IsVisible = true;
		// IsVisible is already true here, so IsOpen holds when this load's result arrives.
		_ = LoadArchiveDatesForMonthAsync(DateTimePicker.VisibleMonthStart);

		var completionTask = _tcs.Task;
		_ = RestoreOrientationAfterCloseAsync(completionTask);

		return completionTask;
	}

	/// <summary>
	/// Waits for the session to end, ignoring any failure, then sets orientation back to sensor on
	/// the main thread.
	/// </summary>
	private static async Task RestoreOrientationAfterCloseAsync(Task<DateTime?> completionTask)
	{
		try
		{
			await completionTask;
		}
		catch
		{
		}

		await MainThread.InvokeOnMainThreadAsync(() =>
		{
			var activity = MainActivity.Instance;
			if (activity != null)
			{
				activity.RequestedOrientation = ScreenOrientation.Sensor;
			}
		});
	}

	/// <summary>
	/// Unlike archive mode, this loads no archive dates and keeps the previous selection when no
	/// initial value is given.
	/// </summary>
	public Task<DateTime?> ShowAsync(string? title, DateTime? initialDateTime = null)
	{
		if (_tcs != null) return _tcs.Task;

		_tcs = new TaskCompletionSource<DateTime?>(TaskCreationOptions.RunContinuationsAsynchronously);
		TitleLabel.Text = string.IsNullOrWhiteSpace(title) ? Localizer.GetString("Common_SelectDateTime") : title;

		if (initialDateTime.HasValue)
		{
			DateTimePicker.SelectedDateTime = initialDateTime.Value;
			DateTimePicker.InitializeSelection(initialDateTime.Value);
		}

		var activity = MainActivity.Instance;
		if (activity != null)
		{
			activity.RequestedOrientation = ScreenOrientation.Portrait;
		}

		InputTransparent = false;
		IsVisible = true;

		var completionTask = _tcs.Task;
		_ = RestoreOrientationAfterCloseAsync(completionTask);

		return completionTask;
	}

	private void CompletePopup(DateTime? result)
	{
		var tcs = _tcs;
		if (tcs is null) return;

		// Cancels before clearing _tcs, so any load still running drops its result.
		CancelArchiveDatesLoading();

		_tcs = null;
		InputTransparent = true;
		IsVisible = false;
		tcs.TrySetResult(result);
	}

	private void Localizer_CultureChanged(object? sender, EventArgs e)
	{
		CancelButton.Text = Localizer.GetString("Common_Cancel");
		OkButton.Text = Localizer.GetString("Common_Ok");
		TitleLabel.Text = Localizer.GetString("Common_SelectDateTime");
	}

	private void OnOverlayTapped(object? sender, EventArgs e)
	{
		CompletePopup(null);
	}

	private void OnPopupSizeChanged(object? sender, EventArgs e)
	{
		if (Height <= 0) return;

		// Takes 182 units off the popup height, with a floor of 300: a height of 600 gives 418,
		// and 400 gives 218, raised to 300.
		var desiredScrollHeight = Height - 170d - 12d;
		PickerScrollView.MaximumHeightRequest = Math.Max(300d, desiredScrollHeight);
	}
}
