/*
 * Backs an events search page. The user picks a server, an optional set of cameras, optional event
 * types and a time range, and LoadEventsAsync fetches matching events from HttpApiService. The
 * full result is kept privately and fed into the bound Events collection in pages of 50 by
 * LoadMoreEventsAsync. Each page also starts a delayed, throttled download of snapshot images.
 * Server lists come from ConfigurationService through EnsureServersLoadedAsync, which the camera
 * picker and OpenForCameraAsync call before they use a server. Quick intervals are stored as
 * resource keys, so a culture change relabels them without moving the chosen dates.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using MobileClientV2.Models;
using MobileClientV2.Services;
using MobileClientV2.Enums;
using MobileClientV2.Controls;
using Microsoft.Maui.ApplicationModel;

namespace MobileClientV2.ViewModels;

public partial class EventsViewModel : ObservableObject
{
    private readonly IStatusBarService _statusBarService;
    private readonly ServerMonitorService _monitorService;
    private readonly ConfigurationService _configurationService;
    private readonly System.Threading.SemaphoreSlim _selectionPopupGate = new(1, 1);
    private readonly HttpApiService _httpApiService;
    /// <summary>
    /// Serializes server list loads so that concurrent callers of EnsureServersLoadedAsync do not
    /// clear and refill Servers at the same time.
    /// </summary>
    private readonly System.Threading.SemaphoreSlim _serversLoadGate = new(1, 1);
    /// <summary>
    /// Set once a load has completed, including a load that found no servers. Together with a
    /// non-empty list it lets later non-forced calls skip the configuration read.
    /// </summary>
    private bool _serversLoaded;

    private bool _isFiltersVisible = false;
    private bool _isIntervalListVisible = false;


    [ObservableProperty]
    public partial Color StatusBarColor { get; set; }
    [ObservableProperty]
    public partial string PageTitle { get; set; } = Localizer.GetString("EventsViewModel_Title");
    [ObservableProperty]
    public partial string FilterTitle { get; set; } = Localizer.GetString("EventsViewModel_FiltersTitle");
    [ObservableProperty]
    public partial string MotionDetectedLabel { get; set; } = Localizer.GetString("EventsViewModel_MotionDetected");
    [ObservableProperty]
    public partial string LoadingEventsLabel { get; set; } = Localizer.GetString("EventsViewModel_LoadingEvents");
    [ObservableProperty]
    public partial string PleaseWaitLabel { get; set; } = Localizer.GetString("EventsViewModel_PleaseWait");
    [ObservableProperty]
    public partial string CancelLabel { get; set; } = Localizer.GetString("Common_Cancel");
    [ObservableProperty]
    public partial string ServerTitle { get; set; } = Localizer.GetString("Common_Server");
    [ObservableProperty]
    public partial string FromTitle { get; set; } = Localizer.GetString("Common_From");
    [ObservableProperty]
    public partial string ToTitle { get; set; } = Localizer.GetString("Common_To");
    [ObservableProperty]
    public partial string CameraSelectTitle { get; set; } = Localizer.GetString("Common_Cameras");
    [ObservableProperty]
    public partial string CameraSelectButtonText { get; set; } = Localizer.GetString("Common_SelectCameras");
    [ObservableProperty]
    public partial string EventsSelectButtonText { get; set; } = Localizer.GetString("Common_SelectEvents");
    [ObservableProperty]
    public partial string EventsSelectTitle { get; set; } = Localizer.GetString("Common_Events");
    [ObservableProperty]
    public partial string ServerPlaceholder { get; set; } = Localizer.GetString("EventsViewModel_SelectServer");
    [ObservableProperty]
    public partial string TimeInterval { get; set; } = Localizer.GetString("EventsViewModel_TimeInterval");
    [ObservableProperty]
    public partial string SelectInterval { get; set; } = Localizer.GetString("EventsViewModel_SelectInterval");
    [ObservableProperty]
    public partial string SearchLabel { get; set; } = Localizer.GetString("Common_Search");
    [ObservableProperty]
    public partial string FilterSelectLabel { get; set; } = Localizer.GetString("Common_ClickToSelect");
    [ObservableProperty]
    public partial string FilterUnselectLabel { get; set; } = Localizer.GetString("Common_ClickToUnselect");
    /// <summary>
    /// True while LoadEventsAsync runs. LoadEventsAsync returns at once when it is already set, so
    /// a second search cannot start on top of the first.
    /// </summary>
    [ObservableProperty]
    public partial bool IsBusy { get; set; } = false;
    public bool IsFiltersVisible
    {
        get => _isFiltersVisible;
        set => SetProperty(ref _isFiltersVisible, value);
    }

    public bool IsIntervalListVisible
    {
        get => _isIntervalListVisible;
        set => SetProperty(ref _isIntervalListVisible, value);
    }
    public ObservableCollection<string> IntervalOptions { get; } = new ObservableCollection<string>();
    [ObservableProperty]
    public partial ObservableCollection<Event> Events { get; set; } = new();
    /// <summary>
    /// Complete, type-filtered result of the last search. Events holds only the part already paged
    /// in, and _currentIndex is where the next page starts in this list.
    /// </summary>
    private List<Event> _allEvents = new();
    private int _currentIndex = 0;
    /// <summary>
    /// Page size for LoadMoreEventsAsync. With 120 results, successive calls page in 0–49, 50–99
    /// and 100–119. A fourth call finds _currentIndex equal to the count and returns.
    /// </summary>
    private const int PageSize = 50;
    /// <summary>
    /// Guards LoadMoreEventsAsync against re-entry while a page is being appended.
    /// </summary>
    private bool _isLoadingMoreEvents = false;

    [ObservableProperty]
    public partial ObservableCollection<Server> Servers { get; set; } = new();
    [ObservableProperty]
    public partial Server? SelectedServer { get; set; }
    private bool _isServerListOpen;

    public bool IsServerListOpen
    {
        get => _isServerListOpen;
        set => SetProperty(ref _isServerListOpen, value);
    }
    /// <summary>
    /// Falls back to the localized placeholder while no server is selected. Because this value is
    /// computed, its change is raised by hand wherever SelectedServer or the placeholder changes.
    /// </summary>
    public string SelectedServerText => SelectedServer?.Name ?? ServerPlaceholder;

    [ObservableProperty]
    public partial DateTime SelectedDateTimeFrom { get; set; } = DateTime.Now.AddMinutes(-10);
    [ObservableProperty]
    public partial DateTime SelectedDateTimeTo { get; set; } = DateTime.Now;

    /// <summary>
    /// Cancels the running search. It is replaced on each search, and disposed and cleared when
    /// that search ends.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Resource key of the chosen quick interval, or empty when the current text matched no key.
    /// Culture changes relabel the interval from this key.
    /// </summary>
    private string _selectedIntervalResourceKey = DefaultIntervalResourceKey;
    private string _selectedIntervalText = Localizer.GetString(DefaultIntervalResourceKey);

    public string SelectedIntervalText
    {
        get => _selectedIntervalText;
        set
        {
            // HasSelectedInterval derives from this text, so its change is raised only when the
            // text actually changed.
            if (SetProperty(ref _selectedIntervalText, value))
            {
                OnPropertyChanged(nameof(HasSelectedInterval));
            }
        }
    }

    public bool HasSelectedInterval => !string.IsNullOrWhiteSpace(SelectedIntervalText);

    private string _selectedInterval = Localizer.GetString(DefaultIntervalResourceKey);
    /// <summary>
    /// Takes the localized text of an interval option, either from the bound list or from
    /// SelectQuickInterval.
    /// </summary>
    public string SelectedInterval
    {
        get => _selectedInterval;
        set
        {
            // A repeated value does nothing, so re-selecting the current option does not reset the
            // date range.
            if (!SetProperty(ref _selectedInterval, value)) return;

            // Maps the text back to a key by comparing it with each key's current localized
            // string. Text that matches no option yields null.
            _selectedIntervalResourceKey = GetIntervalResourceKey(value);
            if (string.IsNullOrWhiteSpace(_selectedIntervalResourceKey))
            {
                // Unknown text clears the label and hides the list, but leaves the dates as they
                // were.
                SelectedIntervalText = string.Empty;
                IsIntervalListVisible = false;
            }
            else
            {
                SelectedIntervalText = Localizer.GetString(_selectedIntervalResourceKey);
                // A recognised option moves both dates at once. For the 30-minute option, From
                // becomes now minus 30 minutes and To becomes now.
                ApplyInterval(_selectedIntervalResourceKey);
                IsIntervalListVisible = false;
            }
        }
    }
    public string SelectedCamerasCountText => $"{Localizer.GetString("Common_SelectedCameras")}: {SelectedCameras.Count}";
    public ObservableCollection<Camera> SelectedCameras { get; } = new();

    private bool _isCameraListVisible;
    public bool IsCameraListVisible
    {
        get => _isCameraListVisible;
        set => SetProperty(ref _isCameraListVisible, value);
    }

    private bool _isCameraSelectionEnabled;
    public bool IsCameraSelectionEnabled
    {
        get => _isCameraSelectionEnabled;
        set
        {
            // HasSelectedCameras needs both this flag and a non-empty selection, so it is
            // re-raised when the flag flips.
            if (SetProperty(ref _isCameraSelectionEnabled, value))
            {
                OnPropertyChanged(nameof(HasSelectedCameras));
            }
        }
    }

    public ObservableCollection<Event> EventTypes { get; } = new();
    public ObservableCollection<Event> SelectedEventTypes { get; } = new();
    private bool _isEventTypeSelectionEnabled;
    public bool IsEventTypeSelectionEnabled
    {
        get => _isEventTypeSelectionEnabled;
        set
        {
            // HasSelectedEventTypes depends on this flag as well as on the collection, so it is
            // re-raised here.
            if (SetProperty(ref _isEventTypeSelectionEnabled, value))
            {
                OnPropertyChanged(nameof(HasSelectedEventTypes));
            }
        }
    }

    private bool _isEventTypesListVisible;
    public bool IsEventTypesListVisible
    {
        get => _isEventTypesListVisible;
        set => SetProperty(ref _isEventTypesListVisible, value);
    }

    public string SelectedEventTypesCountText => $"{Localizer.GetString("Common_SelectedEvents")}: {SelectedEventTypes.Count}";
    /// <summary>
    /// A selection only counts as a filter when its enabled flag is also on; LoadEventsAsync
    /// applies the same rule.
    /// </summary>
    public bool HasSelectedCameras => IsCameraSelectionEnabled && SelectedCameras.Count > 0;
    public bool HasSelectedEventTypes => IsEventTypeSelectionEnabled && SelectedEventTypes.Count > 0;

    /// <summary>
    /// Cancels snapshot downloads. It outlives the search that created it, so frames for later
    /// pages keep loading, and only the next search replaces it.
    /// </summary>
    private CancellationTokenSource? _framesCts;

    private const string DefaultIntervalResourceKey = "EventsViewModel_Interval10min";
    /// <summary>
    /// Order of the quick interval options shown to the user. GetIntervalResourceKey searches this
    /// same list, and ApplyInterval has a case for each key.
    /// </summary>
    private static readonly string[] IntervalResourceKeys =
    {
        DefaultIntervalResourceKey,
        "EventsViewModel_Interval30min",
        "EventsViewModel_Interval1hour",
        "EventsViewModel_Interval2hours",
        "EventsViewModel_Interval4hours",
        "EventsViewModel_IntervalDay",
        "EventsViewModel_IntervalWeek",
        "EventsViewModel_IntervalMonth",
        "EventsViewModel_IntervalToday",
        "EventsViewModel_IntervalYesterday",
        "EventsViewModel_IntervalThisWeek",
        "EventsViewModel_IntervalThisMonth",
    };

    public EventsViewModel(IStatusBarService statusBarService, HttpApiService apiService, ServerMonitorService monitorService, ConfigurationService configurationService)
    {
        _statusBarService = statusBarService;
        _monitorService = monitorService;
        _httpApiService = apiService;
        _configurationService = configurationService;
        
        // Initialize with primary color from resources
        StatusBarColor = (Color)Application.Current!.Resources["PrimaryStatusBar"];
        _statusBarService.SetStatusBarColor(StatusBarColor);
        // Toggles the interval dropdown; it is a plain Command rather than a generated relay
        // command.
        ShowIntervalCommand = new Command(() => IsIntervalListVisible = !IsIntervalListVisible);
        // Fills the options once here. ApplyLocalization fills them again and re-derives the
        // selected interval text from the default key.
        UpdateIntervalOptions();
        // Re-reads all labels whenever the culture changes.
        Localizer.CultureChanged += OnCultureChanged;
        ApplyLocalization();

        // Count text and HasSelectedCameras are computed from the collection, so every add, remove
        // or clear re-raises them.
        SelectedCameras.CollectionChanged += (sender, args) =>
        {
            OnPropertyChanged(nameof(SelectedCamerasCountText));
            OnPropertyChanged(nameof(HasSelectedCameras));
        };

        SelectedEventTypes.CollectionChanged += (sender, args) =>
        {
            OnPropertyChanged(nameof(SelectedEventTypesCountText));
            OnPropertyChanged(nameof(HasSelectedEventTypes));
        };
    }

    [RelayCommand]
    private void SwitchStatusBarColor()
    {
        // Sets a fixed red color on both the bound property and the platform status bar.
        StatusBarColor = Colors.Red;
        _statusBarService.SetStatusBarColor(StatusBarColor);
    }

    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task LoadServersAsync()
    {
        // Always reloads from configuration, bypassing the cached list.
        await EnsureServersLoadedAsync(forceReload: true);
    }

    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task LoadEventsAsync()
    {
        if (IsBusy)
            return;

        var server = SelectedServer;
        if (server == null)
            return;

        // Duplicate camera IDs are dropped before the request. With the camera filter off, an
        // empty list is sent.
        var cameraIds = IsCameraSelectionEnabled
            ? SelectedCameras.Select(x => x.CameraID).Distinct().ToList()
            : new List<Guid>();

        // If the camera filter is on but no camera is picked, no request is made and the current
        // results stay on screen.
        if (IsCameraSelectionEnabled && cameraIds.Count == 0)
        {
            return;
        }

        // Stays null when the type filter is off, which later skips the client-side filter. An
        // empty set under an enabled filter ends the search before any request.
        HashSet<CameraEventType>? selectedTypes = null;
        if (IsEventTypeSelectionEnabled)
        {
            selectedTypes = SelectedEventTypes.Select(x => x.Type).ToHashSet();
            if (selectedTypes.Count == 0)
                return;
        }

        IsBusy = true;

        // Stops any previous search and its snapshot downloads before new sources are made.
        _cts?.Cancel();
        _cts?.Dispose();

        _framesCts?.Cancel();
        _framesCts?.Dispose();

        _cts = new CancellationTokenSource();
        _framesCts = new CancellationTokenSource();

        var token = _cts.Token;
        try
        {
            // The old page, full list and position are reset before the request, so the list is
            // empty while the search runs and stays empty if it is cancelled.
            Events.Clear();
            _allEvents.Clear();
            _currentIndex = 0;

            // The server, camera IDs and current From/To values define the query.
            var loadedEvents = await _httpApiService.SearchEventsAsync(
                server,
                cameraIds,
                SelectedDateTimeFrom,
                SelectedDateTimeTo,
                loadSourceAsFile: true,
                cancellationToken: token);

            // Checks the token again in case the call completed after cancellation was requested.
            token.ThrowIfCancellationRequested();

            if (selectedTypes != null)
            {
                // Event types are filtered here on the client, after all events in the range have
                // been downloaded.
                loadedEvents = loadedEvents.Where(x => selectedTypes.Contains(x.Type)).ToList();
            }

            _allEvents = loadedEvents;

            // With no results, the return still runs the finally block, so IsBusy is cleared; the
            // filter panel stays open.
            if (_allEvents.Count == 0)
                return;

            // Pages in the first 50 results and starts their snapshot loading.
            await LoadMoreEventsAsync();

            token.ThrowIfCancellationRequested();

            // Filters and header collapse only after at least one page has been shown.
            IsFiltersVisible = false;
            IsHeaderExpanded = false;
        }
        catch (OperationCanceledException)
        {
            // пользователь нажал отмену
        }
        finally
        {
            // Only the search source is disposed here. _framesCts stays alive for the frame
            // downloads of this result.
            IsBusy = false;
            _cts?.Dispose();
            _cts = null;
        }
    }
    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task LoadMoreEventsAsync()
    {
        if (_isLoadingMoreEvents)
            return;

        if (_currentIndex >= _allEvents.Count)
            return;

        _isLoadingMoreEvents = true;

        try
        {
            var server = SelectedServer;
            // Without a frames source, downloads get CancellationToken.None.
            var framesToken = _framesCts?.Token ?? CancellationToken.None;

            var nextBatch = _allEvents
                .Skip(_currentIndex)
                .Take(PageSize)
                .ToList();

            // Skip and Take clamp at the end of the list, so the last page may be shorter than
            // PageSize and the index never passes the count.
            _currentIndex += nextBatch.Count;

            // Events is bound to the UI, so items are added on the main thread.
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                foreach (var item in nextBatch)
                {
                    Events.Add(item);
                }
            });

            if (server != null && nextBatch.Count > 0 && !framesToken.IsCancellationRequested)
            {
                // Started without awaiting, so paging returns as soon as the rows are added.
                // Cancellation is absorbed inside LoadEventFramesDelayedAsync.
                _ = LoadEventFramesDelayedAsync(server, nextBatch, framesToken);
            }
        }
        finally
        {
            _isLoadingMoreEvents = false;
        }
    }

    public async Task EnsureServersLoadedAsync(bool forceReload = false)
    {
        // Fast path without the gate: a cached non-empty list only needs a default selection and a
        // label refresh.
        if (_serversLoaded && !forceReload && Servers.Count > 0)
        {
            if (SelectedServer == null)
                SelectedServer = Servers.FirstOrDefault();
            OnPropertyChanged(nameof(SelectedServerText));
            return;
        }

        await _serversLoadGate.WaitAsync();
        try
        {
            // Checked again inside the gate, because another caller may have finished a load while
            // this one waited.
            if (_serversLoaded && !forceReload && Servers.Count > 0)
            {
                if (SelectedServer == null)
                    SelectedServer = Servers.FirstOrDefault();
                OnPropertyChanged(nameof(SelectedServerText));
                return;
            }

            // The current server is remembered by ID, so it can be re-selected from the freshly
            // built list by ID rather than by reference.
            var selectedServerId = SelectedServer?.ID;
            var serverList = await _configurationService.GetServersAsync();

            Servers.Clear();
            foreach (var server in serverList)
                Servers.Add(server);

            // An empty configuration still counts as loaded. The fast path, however, needs a
            // non-empty list, so later calls read the configuration again.
            if (Servers.Count == 0)
            {
                SelectedServer = null;
                _serversLoaded = true;
                OnPropertyChanged(nameof(SelectedServerText));
                return;
            }

            if (selectedServerId.HasValue)
            {
                SelectedServer = Servers.FirstOrDefault(x => x.ID == selectedServerId.Value);
            }

            // Falls back to the first server when none was chosen or the chosen ID is no longer
            // listed.
            if (SelectedServer == null)
            {
                SelectedServer = Servers.First();
            }

            _serversLoaded = true;
            OnPropertyChanged(nameof(SelectedServerText));
        }
        finally
        {
            _serversLoadGate.Release();
        }
    }

    public async Task ShowCameraSelectionAsync()
    {
        await EnsureServersLoadedAsync();
        var server = SelectedServer;
        if (server == null)
            return;

        // The popup gets a new list built from the current selection, so SelectedCameras changes
        // only after a result comes back.
        var popup = new CameraSelectPopup(server, _httpApiService, SelectedCameras.ToList());
        // The result task is taken before the popup is pushed and awaited afterwards, so the
        // selection is read once the popup completes it.
        var selectionTask = popup.ShowAsync();

        await Shell.Current.Navigation.PushModalAsync(popup);
        var selected = await selectionTask;
        // A null result leaves the current selection untouched.
        if (selected == null)
            return;

        SelectedCameras.Clear();
        foreach (var camera in selected)
            SelectedCameras.Add(camera);

        // The camera filter is switched on exactly when the popup returned at least one camera.
        IsCameraSelectionEnabled = SelectedCameras.Count > 0;

        OnPropertyChanged(nameof(SelectedCamerasCountText));
        OnPropertyChanged(nameof(HasSelectedCameras));
    }

    public async Task ShowEventTypesSelectionAsync()
    {
        // Same flow as camera selection, but it needs no server.
        var popup = new EventSelectPopup(SelectedEventTypes.ToList());
        var selectionTask = popup.ShowAsync();

        await Shell.Current.Navigation.PushModalAsync(popup);
        var selected = await selectionTask;
        if (selected == null)
            return;

        SelectedEventTypes.Clear();
        foreach (var eventType in selected)
            SelectedEventTypes.Add(eventType);

        // The type filter is on only when at least one event type came back.
        IsEventTypeSelectionEnabled = SelectedEventTypes.Count > 0;

        OnPropertyChanged(nameof(SelectedEventTypesCountText));
        OnPropertyChanged(nameof(HasSelectedEventTypes));
    }

    private async Task LoadEventFramesDelayedAsync(Server server, IReadOnlyCollection<Event> events, CancellationToken token)
    {
        try
        {
            // Short delay before the downloads start. A new search or CancelLoading during the
            // delay ends the task quietly.
            await Task.Delay(150, token);
            await LoadEventFramesAsync(server, events, token);
        }
        catch (OperationCanceledException)
        {
        }
    }

    [RelayCommand]
    private void CancelLoading()
    {
        // Stops both the search and the snapshot downloads. After a search has finished, _cts is
        // null, so only frame downloads are affected.
        _cts?.Cancel();
        _framesCts?.Cancel();
    }

    public ICommand ShowIntervalCommand { get; }
    [RelayCommand]
    private void SelectQuickInterval(string interval)
    {
        // Goes through the SelectedInterval setter, which maps the text to a key and moves the
        // date range.
        SelectedInterval = interval;
    }

    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task OpenCameraSelectionAsync()
    {
        await ShowCameraSelectionAsync();
    }

    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task OpenEventTypesSelectionAsync()
    {
        await ShowEventTypesSelectionAsync();
    }

    public void ClearQuickIntervalSelection()
    {
        // Writes the fields directly instead of using the SelectedInterval setter, so the date
        // range stays as it was; the change is raised by hand.
        _selectedIntervalResourceKey = null;
        _selectedInterval = string.Empty;
        OnPropertyChanged(nameof(SelectedInterval));
        SelectedIntervalText = string.Empty;
    }

    public async Task OpenForCameraAsync(Server server, Camera camera)
    {
        if (server == null || camera == null)
            return;

        // Forces a fresh server list before the match below.
        await LoadServersAsync();

        // Matching by ID uses the instance from the list, falling back to the passed server. This
        // is set before the camera is added, because a server change by ID clears SelectedCameras
        // in OnSelectedServerChanged.
        SelectedServer = Servers.FirstOrDefault(x => x.ID == server.ID) ?? server;
        SelectedCameras.Clear();
        SelectedCameras.Add(camera);
        IsCameraSelectionEnabled = true;
        // Opening for one camera searches the last hour, regardless of the quick interval.
        SelectedDateTimeFrom = DateTime.Now.AddHours(-1);
        SelectedDateTimeTo = DateTime.Now;
        Events.Clear();
        _allEvents.Clear();
        _currentIndex = 0;

        // If a search is already running, IsBusy makes this call return without searching.
        await LoadEventsAsync();
    }
    private void UpdateIntervalOptions()
    {
        IntervalOptions.Clear();

        foreach (var resourceKey in IntervalResourceKeys)
        {
            IntervalOptions.Add(Localizer.GetString(resourceKey));
        }
    }

    private void UpdateSelectedIntervalLocalization()
    {
        // With no key, the interval text and SelectedInterval stay empty in the new culture.
        if (string.IsNullOrWhiteSpace(_selectedIntervalResourceKey))
        {
            _selectedInterval = string.Empty;
            OnPropertyChanged(nameof(SelectedInterval));
            SelectedIntervalText = string.Empty;
            return;
        }

        var localizedNow = Localizer.GetString(_selectedIntervalResourceKey);
        // The backing field is set directly, bypassing the setter's ApplyInterval, so a culture
        // change relabels the interval without recomputing the dates.
        _selectedInterval = localizedNow;
        OnPropertyChanged(nameof(SelectedInterval));
        SelectedIntervalText = localizedNow;
    }

    private void ApplyInterval(string intervalResourceKey)
    {
        // Every case uses the same clock reading, so From and To are consistent. A key with no
        // case changes nothing.
        DateTime now = DateTime.Now;

        switch (intervalResourceKey)
        {
            case "EventsViewModel_Interval10min":
                SelectedDateTimeFrom = now.AddMinutes(-10);
                SelectedDateTimeTo = now;
                break;
            case "EventsViewModel_Interval30min":
                SelectedDateTimeFrom = now.AddMinutes(-30);
                SelectedDateTimeTo = now;
                break;
            case "EventsViewModel_Interval1hour":
                SelectedDateTimeFrom = now.AddHours(-1);
                SelectedDateTimeTo = now;
                break;
            case "EventsViewModel_Interval2hours":
                SelectedDateTimeFrom = now.AddHours(-2);
                SelectedDateTimeTo = now;
                break;
            case "EventsViewModel_Interval4hours":
                SelectedDateTimeFrom = now.AddHours(-4);
                SelectedDateTimeTo = now;
                break;
            case "EventsViewModel_IntervalDay":
                SelectedDateTimeFrom = now.AddDays(-1);
                SelectedDateTimeTo = now;
                break;
            case "EventsViewModel_IntervalWeek":
                SelectedDateTimeFrom = now.AddDays(-7);
                SelectedDateTimeTo = now;
                break;
            case "EventsViewModel_IntervalMonth":
                SelectedDateTimeFrom = now.AddMonths(-1);
                SelectedDateTimeTo = now;
                break;
            case "EventsViewModel_IntervalToday":
                // Calendar ranges end one second before the next period starts, for example today
                // from 00:00:00 to 23:59:59.
                SelectedDateTimeFrom = now.Date;
                SelectedDateTimeTo = now.Date.AddDays(1).AddSeconds(-1);
                break;
            case "EventsViewModel_IntervalYesterday":
                DateTime yesterday = now.Date.AddDays(-1);
                SelectedDateTimeFrom = yesterday;
                SelectedDateTimeTo = yesterday.AddDays(1).AddSeconds(-1);
                break;
            case "EventsViewModel_IntervalThisWeek":
                // Days since Monday. On Sunday (0) this is (0+7-1)%7 = 6, and on Wednesday (3) it
                // is 2, so the week starts on the current or preceding Monday.
                int currentDayOfWeek = ((int)now.DayOfWeek + 7 - (int)DayOfWeek.Monday) % 7;
                SelectedDateTimeFrom = now.Date.AddDays(-currentDayOfWeek);
                // Reads the From value just set, giving Monday 00:00:00 to Sunday 23:59:59.
                SelectedDateTimeTo = SelectedDateTimeFrom.AddDays(7).AddSeconds(-1);
                break;
            case "EventsViewModel_IntervalThisMonth":
                // First day of the month at midnight. AddMonths then gives the last second of the
                // month, whatever its length.
                SelectedDateTimeFrom = new DateTime(now.Year, now.Month, 1);
                SelectedDateTimeTo = SelectedDateTimeFrom.AddMonths(1).AddSeconds(-1);
                break;
        }
    }

    private async Task LoadEventFramesAsync(Server server, IEnumerable<Event> events, CancellationToken token)
    {
        // Only the first 20 events of the batch that have a frame attached and no image yet are
        // loaded. Other events get no frame from this call.
        var eventsWithFrames = events
            .Where(x => x.IsFrameAttached && x.FrameSource == null)
            .Take(20)
            .ToList();

        // Allows at most three snapshot requests at a time.
        var semaphore = new SemaphoreSlim(3);

        var tasks = eventsWithFrames.Select(async eventItem =>
        {
            // The wait is outside the try, so a wait cancelled before a slot is taken never
            // releases one.
            await semaphore.WaitAsync(token);

            try
            {
                var bytes = await _httpApiService.GetEventSnapshotBytesAsync(server, eventItem, token);
                // A missing or empty snapshot leaves the event without an image.
                if (bytes == null || bytes.Length == 0)
                    return;

                // FrameSource is set on the main thread. The factory builds a new MemoryStream
                // over the same bytes each time the image source asks for a stream.
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    eventItem.FrameSource = ImageSource.FromStream(() => new MemoryStream(bytes));
                });
            }
            finally
            {
                semaphore.Release();
            }
        });

        // Completes when every download has finished. A cancellation in any of them surfaces here
        // as OperationCanceledException.
        await Task.WhenAll(tasks);
    }

    private static string? GetIntervalResourceKey(string? localizedText)
    {
        // Null or blank text maps to no key.
        if (string.IsNullOrWhiteSpace(localizedText))
        {
            return null;
        }

        foreach (var resourceKey in IntervalResourceKeys)
        {
            var localized = Localizer.GetString(resourceKey);
            // The comparison uses the current culture's localized strings, so text from a previous
            // culture no longer matches.
            if (string.Equals(localized, localizedText, StringComparison.CurrentCulture))
            {
                return resourceKey;
            }
        }

        return null;
    }

    private void OnCultureChanged(object? sender, EventArgs e)
    {
        ApplyLocalization();
    }

    private void ApplyLocalization()
    {
        PageTitle = Localizer.GetString("EventsViewModel_Title");
        ServerPlaceholder = Localizer.GetString("EventsViewModel_SelectServer");
        CameraSelectTitle = Localizer.GetString("Common_Cameras");
        CameraSelectButtonText = Localizer.GetString("Common_SelectCameras");
        EventsSelectButtonText = Localizer.GetString("Common_SelectEvents");
        EventsSelectTitle = Localizer.GetString("Common_Events");
        ServerTitle = Localizer.GetString("Common_Server");
        TimeInterval = Localizer.GetString("EventsViewModel_TimeInterval");
        FilterTitle = Localizer.GetString("EventsViewModel_FiltersTitle");
        // SelectInterval is the prompt label, separate from the SelectedInterval value.
        SelectInterval = Localizer.GetString("EventsViewModel_SelectInterval");
        SearchLabel = Localizer.GetString("Common_Search");
        FromTitle = Localizer.GetString("Common_From");
        ToTitle = Localizer.GetString("Common_To");
        MotionDetectedLabel = Localizer.GetString("EventsViewModel_MotionDetected");
        LoadingEventsLabel = Localizer.GetString("EventsViewModel_LoadingEvents");
        PleaseWaitLabel = Localizer.GetString("EventsViewModel_PleaseWait");
        CancelLabel = Localizer.GetString("Common_Cancel");
        FilterSelectLabel = Localizer.GetString("Common_ClickToSelect");
        FilterUnselectLabel = Localizer.GetString("Common_ClickToUnselect");

        // Computed and culture-formatted properties are re-raised so bindings re-render them.
        OnPropertyChanged(nameof(SelectedServerText));
        OnPropertyChanged(nameof(SelectedDateTimeFrom));
        OnPropertyChanged(nameof(SelectedDateTimeTo));
        OnPropertyChanged(nameof(SelectedCamerasCountText));
        OnPropertyChanged(nameof(SelectedEventTypesCountText));

        // Options are rebuilt before the selected text is re-derived, so the selection matches an
        // entry of the new list.
        UpdateIntervalOptions();
        UpdateSelectedIntervalLocalization();
    }

    [ObservableProperty]
    public partial bool IsHeaderExpanded { get; set; } = true;

    [RelayCommand]
    private void ToggleHeader() => IsHeaderExpanded = !IsHeaderExpanded;

    /// <summary>
    /// Computed inverse of IsHeaderExpanded; OnIsHeaderExpandedChanged raises its change.
    /// </summary>
    public bool IsHeaderCollapsed => !IsHeaderExpanded;

    partial void OnIsHeaderExpandedChanged(bool value)
    {
        OnPropertyChanged(nameof(IsHeaderCollapsed));
    }

    partial void OnSelectedServerChanged(Server? oldValue, Server? newValue)
    {
        OnPropertyChanged(nameof(SelectedServerText));

        // Cameras belong to a server, so switching to a server with a different ID drops the
        // selection and the camera filter. A change to or from null keeps them.
        if (oldValue != null && newValue != null && oldValue.ID != newValue.ID)
        {
            SelectedCameras.Clear();
            IsCameraSelectionEnabled = false;
        }
    }
}
