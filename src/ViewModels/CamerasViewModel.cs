using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MobileClientV2.Enums;
using MobileClientV2.Localization;
using MobileClientV2.Models;
using MobileClientV2.Models.CSPE;
using MobileClientV2.Services;
using MobileClientV2.Views;

namespace MobileClientV2.ViewModels;

/// <summary>
/// Классический режим.
/// Отображение камер.
/// </summary>
public partial class CamerasViewModel : ObservableObject
{
	// 1. Работа с сервером и камерами
	// 2. Работа с вариантами отображения камер
	// 3. Изменение статус бара
	// 4. Сохранение настроек

	private readonly IStatusBarService _statusBarService;
	private readonly ServerMonitorService _monitorService;
	private readonly CameraMonitorService _cameraMonitorService;
	private readonly ConfigurationService _configService;
	private readonly HttpApiService _apiService;
	private readonly ServerHttpClientFactory _httpClientFactory;

	private readonly List<Server> _servers = new();
	private bool _isLoaded;

	/// <summary>
	/// Идет загрузка камер.
	/// </summary>
	[ObservableProperty]
	private bool isLoading;

	/// <summary>
	/// Цвет статус бара.
	/// </summary>
	[ObservableProperty]
	private Color? statusBarColor;

	/// <summary>
	/// Последняя известная ширина списка камер.
	/// </summary>
	[ObservableProperty]
	private double lastCollectionViewWidth;

	/// <summary>
	/// Ширина ячейки камеры.
	/// </summary>
	[ObservableProperty]
	private double cellWidth;

	/// <summary>
	/// Высота ячейки камеры.
	/// </summary>
	[ObservableProperty]
	private double cellHeight;

	#region Camera коллекции
	/// <summary>
	/// Коллекция со всеми камерами.
	/// Если ничего не найдено, то вернет пустую коллекцию.
	/// </summary>
	public ObservableCollection<Camera> AllCameras { get; }

	/// <summary>
	/// Коллекция с камерами после поиска.
	/// Если ничего не найдено, то вернет пустую коллекцию.
	/// </summary>
	public ObservableCollection<Camera> FilteredAllCameras { get; }

	/// <summary>
	/// Сообщение, когда камер нет.
	/// </summary>
	public string NoCamerasText => "";

	/// <summary>
	/// Коллекция с камерами пустая?
	/// </summary>
	public bool IsCameraListEmpty => FilteredAllCameras.Count == 0;

	/// <summary>
	/// Идет процесс загрузки, но камер еще нет.
	/// </summary>
	public bool IsEmptySourceLoading => IsCameraListEmpty && IsLoading;

	/// <summary>
	/// Нет камер и загрузка не выполняется.
	/// </summary>
	public bool IsNoCamerasStateVisible => IsCameraListEmpty && !IsLoading;
	#endregion

	#region Поиск камер
	/// <summary>
	/// Поиск камер по всем полям.
	/// </summary>
	[ObservableProperty]
	private string searchText = string.Empty;

	/// <summary>
	/// Плейсхолдер для поиска камер.
	/// Поиск камер.
	/// </summary>
	[ObservableProperty]
	private string cameraSearchPlaceholder = Localizer.GetString("Common_Search");
	#endregion

	#region Заголовки
	/// <summary>
	/// Заголовок окна: Все камеры или заголовок профиля.
	/// </summary>
	[ObservableProperty]
	private string pageTitle = Localizer.GetString("CamerasViewModel_AllCamerasTitle");

	/// <summary>
	/// Заголовок для выбора по серверам.
	/// Кнопка "По серверам".
	/// </summary>
	[ObservableProperty]
	private string byServersTitle = Localizer.GetString("CamerasViewModel_ByServersTitle");

	/// <summary>
	/// Заголовок для выбора камер.
	/// Кнопка "По камерам".
	/// </summary>
	[ObservableProperty]
	private string byCamerasTitle = Localizer.GetString("CamerasViewModel_ByCamerasTitle");

	/// <summary>
	/// Заголовок типа раскладки.
	/// Кнопка "Вид: 1|2|3"
	/// </summary>
	[ObservableProperty]
	private string layoutTypeTitle = Localizer.GetString("CamerasViewModel_LayoutTypeTitle");
	#endregion

	#region Состояния отображения
	/// <summary>
	/// Тип отображения камер.
	/// </summary>
	[ObservableProperty]
	private CamerasDisplayMode displayMode = CamerasDisplayMode.FlatTwoColumns;

	/// <summary>
	/// Количество колонок в плоском режиме.
	/// </summary>
	public int ColumnCount => DisplayMode switch
	{
		CamerasDisplayMode.FlatOneColumn => 1,
		CamerasDisplayMode.FlatTwoColumns => 2,
		CamerasDisplayMode.FlatThreeColumns => 3,
		_ => 2,
	};

	/// <summary>
	/// Одна колонка.
	/// </summary>
	public bool IsOneColumn => ColumnCount == 1;

	/// <summary>
	/// Две колонки.
	/// </summary>
	public bool IsTwoColumns => ColumnCount == 2;

	/// <summary>
	/// Три колонки.
	/// </summary>
	public bool IsThreeColumns => ColumnCount == 3;

	/// <summary>
	/// Можно переключиться на 3 колонки.
	/// </summary>
	public bool CanUseThreeColumns => true;
	#endregion

	#region Элементы камер
	/// <summary>
	/// Камера выключена.
	/// Надпись в превью, что камера отключена.
	/// </summary>
	public string CameraDisabledText => Localizer.GetString("ServerDetailViewModel_CameraIsDisabled");

	/// <summary>
	/// Размер авторезака в зависимости от количества колонок.
	/// </summary>
	public double LoaderSize
	{
		get
		{
			var displayInfo = DeviceDisplay.Current.MainDisplayInfo;
			var isPortrait = displayInfo.Orientation == DisplayOrientation.Portrait;

			if (!isPortrait) return 50d;

			return ColumnCount == 1 ? 50 : 30;
		}
	}

	/// <summary>
	/// Размер шрифта названия камеры в зависимости от количества колонок.
	/// </summary>
	public double CameraTitleFontSize
	{
		get
		{
			var displayInfo = DeviceDisplay.Current.MainDisplayInfo;
			var isPortrait = displayInfo.Orientation == DisplayOrientation.Portrait;

			if (!isPortrait)
			{
				return ColumnCount switch
				{
					1 => 14,
					2 => 13,
					3 => 12,
					_ => 12,
				};
			}

			return ColumnCount switch
			{
				1 => 14,
				2 => 12,
				3 => 10,
				_ => 12,
			};
		}
	}

	/// <summary>
	/// Отступы названия камеры в зависимости от количества колонок.
	/// </summary>
	public Thickness CameraTitlePadding => ColumnCount switch
	{
		1 => new Thickness(10d, 6d),
		2 => new Thickness(8d, 5d),
		3 => new Thickness(6d, 4d),
		_ => new Thickness(8d, 5d),
	};
	#endregion

	#region Работа с источниками
	/// <summary>
	/// Коллекция со всеми серверами.
	/// Может быть пустой.
	/// </summary>
	public ObservableCollection<CamerasSourceOption> ServerSourceOptions { get; } = new();

	/// <summary>
	/// Коллекция со всеми профилями.
	/// Может быть пустой.
	/// </summary>
	public ObservableCollection<CamerasSourceOption> ProfileSourceOptions { get; } = new();

	/// <summary>
	/// Количество серверов.
	/// </summary>
	public int ServerSourcesCount => ServerSourceOptions.Count;

	/// <summary>
	/// Количество профилей.
	/// </summary>
	public int ProfileSourcesCount => ProfileSourceOptions.Count;

	/// <summary>
	/// Есть ли серверы.
	/// </summary>
	public bool HasServers => ServerSourceOptions.Count > 0;

	/// <summary>
	/// Есть ли профили.
	/// </summary>
	public bool HasProfiles => ProfileSourceOptions.Count > 0;

	/// <summary>
	/// Заголовок всех камер.
	/// </summary>
	public string AllCamerasSectionTitle => Localizer.GetString("CamerasViewModel_AllCamerasCommon");

	/// <summary>
	/// Заголовок всех серверов.
	/// </summary>
	public string ServersSectionTitle => Localizer.GetString("ServersViewModel_Title");

	/// <summary>
	/// Заголовок всех профилей.
	/// </summary>
	public string ProfilesSectionTitle => Localizer.GetString("CamerasViewModel_ProfilesSectionTitle");

	/// <summary>
	/// Есть ли хотя бы 1 сервер либо 1 профиль.
	/// </summary>
	public bool HasMultipleSources => HasServers || HasProfiles;

	/// <summary>
	/// Выбрана секция со всеми камерами.
	/// </summary>
	public bool IsAllCamerasSection => SelectedSourceSection == CamerasSourceSection.AllCameras;

	/// <summary>
	/// Выбрана секция со всеми серверами.
	/// </summary>
	public bool IsServersSection => SelectedSourceSection == CamerasSourceSection.Servers;

	/// <summary>
	/// Выбрана секция со всеми профилями.
	/// </summary>
	public bool IsProfilesSection => SelectedSourceSection == CamerasSourceSection.Profiles;

	/// <summary>
	/// Нужно отображать список серверов.
	/// </summary>
	public bool IsServersPanelVisible => IsServersSection;

	/// <summary>
	/// Нужно отображать список профилей.
	/// </summary>
	public bool IsProfilesPanelVisible => IsProfilesSection;

	/// <summary>
	/// Нужно отображать значки серверов.
	/// </summary>
	public bool IsServerSourceListVisible => IsServersSection && HasServers;

	/// <summary>
	/// Нужно отображать значки профилей.
	/// </summary>
	public bool IsProfileSourceListVisible => IsProfilesSection && HasProfiles;

	/// <summary>
	/// Нужно отображать заглушку серверов.
	/// </summary>
	public bool IsServerEmptyStateVisible => IsServersSection && !HasServers;

	/// <summary>
	/// Нужно отображать заглушку профилей.
	/// </summary>
	public bool IsProfileEmptyStateVisible => IsProfilesSection && !HasProfiles;

	/// <summary>
	/// Текст, когда серверов нет.
	/// </summary>
	public string EmptyServersText => $"{ServersSectionTitle}: 0";

	/// <summary>
	/// Текст, когда профилей нет.
	/// </summary>
	public string EmptyProfilesText => $"{ProfilesSectionTitle}: 0";

	/// <summary>
	/// Текущий источник камер.
	/// </summary>
	public CamerasPageSource Source => _source;

	/// <summary>
	/// Экран является стартовой точкой.
	/// </summary>
	public bool IsRootEntry => _isRootEntry;
	#endregion

	/// <summary>
	/// События: обновлении видимых камер.
	/// </summary>
	public Action? VisibleCamerasRefreshRequested;

	// Источник камер, с которым работает текущий экран.
	private CamerasPageSource _source;

	// Флаг того, что экран был стартовой точкой и должен сохранять выбор.
	private readonly bool _isRootEntry;

	// Защита от параллельного переключения источника.
	private readonly SemaphoreSlim _sourceSwitchLock = new(1, 1);

	// Активная секция выбора источников.
	[ObservableProperty]
	private CamerasSourceSection selectedSourceSection = CamerasSourceSection.AllCameras;

	// Пункт, относящийся к режиму "Все камеры".
	[ObservableProperty]
	private CamerasSourceOption? allCamerasSourceOption;

	// Выбранный сейчас вариант из списков источников.
	[ObservableProperty]
	private CamerasSourceOption? selectedSourceOption;

	// Флаг завершения загрузки списков серверов и профилей.
	private bool _areSourceOptionsLoaded;

	// Флаг завершения загрузки общих профилей с серверов.
	private bool _areSharedSourceOptionsLoaded;

	// Флаг открытия экрана добавления сервера или профиля.
	private bool _isSourceEditorOpen;

	// Защита от параллельной загрузки общих профилей.
	private readonly SemaphoreSlim _sharedProfilesLoadLock = new(1, 1);

	// Защита от параллельного сохранения раскладки.
	private readonly SemaphoreSlim _columnSettingsSaveLock = new(1, 1);

	// Версия сохранения раскладки для отмены старого сохранения.
	private int _columnSettingsSaveVersion;

	/// <summary>
	/// Команда загрузки камер.
	/// </summary>
	public IAsyncRelayCommand LoadCamerasCommand { get; }

	/// <summary>
	/// Загружает сохраненную раскладку из базы данных, если значение еще не было прочитано.
	/// </summary>
	private async Task EnsureDisplayModeLoadedAsync()
	{
		if (_isDisplayModeLoadedFromDatabase)
		{
			return;
		}

		// The column count is read once per instance; later changes are made through
		// SetColumnCountAsync.
		var settings = await _configService.GetSettingsAsync();
		var restoredDisplayMode = GetDisplayModeFromColumnCount(settings.CamerasColumnCount);

		_isDisplayModeLoadedFromDatabase = true;

		if (DisplayMode == restoredDisplayMode)
		{
			return;
		}

		DisplayMode = restoredDisplayMode;
	}

	/// <summary>
	/// Очищает все камеры у любой из коллекций.
	/// </summary>
	private void ClearCameraCollections()
	{
		AllCameras.Clear();
		FilteredAllCameras.Clear();
		_servers.Clear();

		NotifyCameraListStateChanged();
	}

	/// <summary>
	/// Префикс ключа "Все камеры".
	/// </summary>
	private const string AllCamerasSourceKey = "all";

	/// <summary>
	/// Префикс ключа серверов.
	/// </summary>
	private const string ServerSourceKeyPrefix = "server:";

	/// <summary>
	/// Префикс локального профиля.
	/// </summary>
	private const string LocalProfileSourceKeyPrefix = "local-profile:";

	/// <summary>
	/// Префикс общего профиля с сервера.
	/// </summary>
	private const string SharedProfileSourceKeyPrefix = "shared-profile:";
	
	private bool _isDisplayModeLoadedFromDatabase;

	/// <summary>
	/// Загружает локальные источники камер.
	/// </summary>
	private async Task EnsureSourceOptionsLoadedAsync()
	{
		if (_areSourceOptionsLoaded)
		{
			return;
		}

		try
		{
			// Both lists are rebuilt from settings on each full load to avoid stale entries from
			// an earlier failed attempt.
			ServerSourceOptions.Clear();
			ProfileSourceOptions.Clear();

			AllCamerasSourceOption = new CamerasSourceOption(
				CamerasPageSource.AllCameras(_isRootEntry),
				false);

			var configuredServers = await _configService.GetServersAsync();

			foreach (var server in configuredServers.OrderBy(server => server.Name,
						 StringComparer.OrdinalIgnoreCase))
			{
				AddSourceOption(CamerasPageSource.FromServer(server));
			}

			var localProfiles = await _configService.GetProfilesAsync();

			foreach (var profile in localProfiles.OrderBy(profile => profile.Name,
						 StringComparer.OrdinalIgnoreCase))
			{
				AddSourceOption(CamerasPageSource.FromProfile(profile));
			}

			// A screen opened for a specific server or profile adds its own source, so it is
			// selectable even when it is not in the stored lists, as with a shared profile.
			if (_source.Type != CamerasSourceType.AllCameras)
			{
				AddSourceOption(_source);
			}

			var settings = await _configService.GetSettingsAsync();
			// A saved shared profile can only be matched after shared profiles are fetched from
			// servers, so in that case they are awaited before restoring; otherwise they load in
			// the background after the local list is shown.
			var savedSharedProfileRequired = _isRootEntry &&
				IsSavedSharedProfile(settings.LastCamerasSourceKey);

			if (savedSharedProfileRequired)
			{
				await LoadSharedSourceOptionsAsync(configuredServers);
			}

			// Restoring a saved choice applies only to the root screen; other screens keep the
			// source they were opened with.
			var sourceRestored = RestoreSavedSourceSelection(settings);

			if (!sourceRestored)
			{
				SelectCurrentSourceOption();

				if (_isRootEntry)
				{
					SelectedSourceSection = GetSourceSectionFromStoredValue(
						settings.LastCamerasSourceSection);
				}
			}

			// The flag is set only after everything succeeded; on failure the catch resets it so
			// the next load retries from scratch.
			_areSourceOptionsLoaded = true;
			NotifySourceOptionsChanged();

			// Fire-and-forget: failures are logged inside LoadSharedSourceOptionsAsync and do not
			// block showing cameras.
			if (!savedSharedProfileRequired)
			{
				_ = LoadSharedSourceOptionsAsync(configuredServers);
			}
		}
		catch
		{
			_areSourceOptionsLoaded = false;

			throw;
		}
	}

	/// <summary>
	/// Добавляет вариант источника без дублей.
	/// </summary>
	private void AddSourceOption(CamerasPageSource source)
	{
		// Duplicates are rejected by IsSameSource, so the same server or profile added twice, for
		// example from settings and from the screen's own source, appears once.
		switch (source.Type)    
		{
			case CamerasSourceType.AllCameras:
				// The "all cameras" option is created once and kept; a later call never replaces
				// it.
				AllCamerasSourceOption ??= new CamerasSourceOption(source, false);
				break;

			case CamerasSourceType.Server:
				if (ServerSourceOptions.Any(option => IsSameSource(option.Source, source)))
				{
					break;
				}

				ServerSourceOptions.Add(new CamerasSourceOption(source, false));
				NotifySourceOptionsChanged();
				break;

			case CamerasSourceType.LocalProfile:
			case CamerasSourceType.SharedProfile:
				if (ProfileSourceOptions.Any(option => IsSameSource(option.Source, source)))
				{
					break;
				}

				ProfileSourceOptions.Add(new CamerasSourceOption(source, false));
				NotifySourceOptionsChanged();
				break;

			default:
				throw new ArgumentOutOfRangeException(nameof(source.Type), source.Type,
					Localizer.GetString("CamerasViewModel_UnknownSource"));
		}
	}

	/// <summary>
	/// Выделяет текущий источник экрана.
	/// </summary>
	private void SelectCurrentSourceOption()
	{
		// If the current source is not listed yet it is added, then looked up again so the
		// selection points at the instance stored in the list.
		var currentOption = GetAllSourceOptions().FirstOrDefault(option =>
			IsSameSource(option.Source, _source));

		if (currentOption is null)
		{
			AddSourceOption(_source);

			currentOption = GetAllSourceOptions().FirstOrDefault(option =>
				IsSameSource(option.Source, _source));
		}

		if (currentOption is null)
		{
			return;
		}

		SetSelectedSourceOption(currentOption);
		// The section follows the source type, so opening a profile switches the panel to
		// profiles.
		SelectedSourceSection = GetSourceSection(_source.Type);
	}

	/// <summary>
	/// Возвращает все пункты выбора источников.
	/// </summary>
	private IEnumerable<CamerasSourceOption> GetAllSourceOptions()
	{
		if (AllCamerasSourceOption is not null)
		{
			yield return AllCamerasSourceOption;
		}

		foreach (var option in ServerSourceOptions)
		{
			yield return option;
		}

		foreach (var option in ProfileSourceOptions)
		{
			yield return option;
		}
	}

	/// <summary>
	/// Возвращает секцию типа источника.
	/// </summary>
	private static CamerasSourceSection GetSourceSection(CamerasSourceType sourceType)
	{
		return sourceType switch
		{
			CamerasSourceType.AllCameras => CamerasSourceSection.AllCameras,
			CamerasSourceType.Server => CamerasSourceSection.Servers,
			CamerasSourceType.LocalProfile => CamerasSourceSection.Profiles,
			CamerasSourceType.SharedProfile => CamerasSourceSection.Profiles,
			_ => CamerasSourceSection.AllCameras,
		};
	}

	/// <summary>
	/// Уведомляет интерфейс о списках источников без лишних ключей строк.
	/// </summary>
	private void NotifySourceOptionsChanged()
	{
		OnPropertyChanged(nameof(HasServers));
		OnPropertyChanged(nameof(HasProfiles));
		OnPropertyChanged(nameof(HasMultipleSources));
		OnPropertyChanged(nameof(ServerSourcesCount));
		OnPropertyChanged(nameof(ProfileSourcesCount));
		OnPropertyChanged(nameof(IsServersPanelVisible));
		OnPropertyChanged(nameof(IsProfilesPanelVisible));
		OnPropertyChanged(nameof(IsServerSourceListVisible));
		OnPropertyChanged(nameof(IsProfileSourceListVisible));
		OnPropertyChanged(nameof(IsServerEmptyStateVisible));
		OnPropertyChanged(nameof(IsProfileEmptyStateVisible));
		OnPropertyChanged(nameof(EmptyServersText));
		OnPropertyChanged(nameof(EmptyProfilesText));
		NotifyNextSourceChanged();
	}

	/// <summary>
	/// Проверяет, отображаются ли два варианта источника одинаково.
	/// </summary>
	private static bool IsSameSource(
		CamerasPageSource first,
		CamerasPageSource second)
	{
		// Sources match by identity, not by reference: servers by ID, local profiles by local ID,
		// shared profiles by server ID plus server-side profile ID, because shared ones all have
		// local ID 0.
		return first.Type == second.Type && first.Type switch
		{
			CamerasSourceType.AllCameras => true,
			CamerasSourceType.Server => first.Server?.ID == second.Server?.ID,
			CamerasSourceType.LocalProfile => first.Profile?.ID == second.Profile?.ID,
			CamerasSourceType.SharedProfile => first.Profile?.ServerID == second.Profile?.ServerID &&
				Equals(first.Profile?.ProfileID, second.Profile?.ProfileID),
			_ => false,
		};
	}

	public CamerasViewModel(
		IStatusBarService statusBarService,
		ServerMonitorService monitorService,
		CameraMonitorService cameraMonitorService,
		ConfigurationService configService,
		HttpApiService apiService,
		ServerHttpClientFactory httpClientFactory)
		: this(
			statusBarService,
			monitorService,
			cameraMonitorService,
			configService,
			apiService,
			httpClientFactory,
			CamerasPageSource.AllCameras(isRootEntry: true))
	{
	}

	public CamerasViewModel(
		IStatusBarService statusBarService,
		ServerMonitorService monitorService,
		CameraMonitorService cameraMonitorService,
		ConfigurationService configService,
		HttpApiService apiService,
		ServerHttpClientFactory httpClientFactory,
		Profile profile)
		: this(
			statusBarService,
			monitorService,
			cameraMonitorService,
			configService,
			apiService,
			httpClientFactory,
			CamerasPageSource.FromProfile(profile))
	{
	}

	public CamerasViewModel(
		IStatusBarService statusBarService,
		ServerMonitorService monitorService,
		CameraMonitorService cameraMonitorService,
		ConfigurationService configService,
		HttpApiService apiService,
		ServerHttpClientFactory httpClientFactory,
		Server server)
		: this(
			statusBarService,
			monitorService,
			cameraMonitorService,
			configService,
			apiService,
			httpClientFactory,
			CamerasPageSource.FromServer(server))
	{
	}

	public CamerasViewModel(
		IStatusBarService statusBarService,
		ServerMonitorService monitorService,
		CameraMonitorService cameraMonitorService,
		ConfigurationService configService,
		HttpApiService apiService,
		ServerHttpClientFactory httpClientFactory,
		CamerasPageSource source)
	{
		ArgumentNullException.ThrowIfNull(statusBarService);
		ArgumentNullException.ThrowIfNull(monitorService);
		ArgumentNullException.ThrowIfNull(cameraMonitorService);
		ArgumentNullException.ThrowIfNull(configService);
		ArgumentNullException.ThrowIfNull(apiService);
		ArgumentNullException.ThrowIfNull(httpClientFactory);
		ArgumentNullException.ThrowIfNull(source);

		AllCameras = new ObservableCollection<Camera>();
		FilteredAllCameras = new ObservableCollection<Camera>();
		_statusBarService = statusBarService;
		_monitorService = monitorService;
		_cameraMonitorService = cameraMonitorService;
		_configService = configService;
		_apiService = apiService;
		_httpClientFactory = httpClientFactory;
		_source = source;
		
		// Cached settings let the first layout appear with the saved column count without waiting
		// on storage; without a cache, two columns are used until EnsureDisplayModeLoadedAsync
		// reads the database.
		var settings = _configService.GetCachedSettings();
		
		if (settings != null)
		{
			// The backing field is set directly so OnDisplayModeChanged does not run before
			// services are assigned and the monitor is configured.
			displayMode = GetDisplayModeFromColumnCount(settings.CamerasColumnCount);
			_isDisplayModeLoadedFromDatabase = true;
		}
		else
		{
			displayMode = CamerasDisplayMode.FlatTwoColumns;
			_isDisplayModeLoadedFromDatabase = false;
		}
		// Only a screen created as the root entry saves and restores the last choice.
		_isRootEntry = source.IsRootEntry;
		PageTitle = GetSourceTitle();

		LoadCamerasCommand = new AsyncRelayCommand(LoadCamerasAsync);
		OpenCameraCommand = new AsyncRelayCommand<Camera>(OpenCameraAsync);
		
		StatusBarColor = (Color)Application.Current!.Resources["PrimaryStatusBar"];
		_statusBarService.SetStatusBarColor(StatusBarColor);
		// Subscriptions to a service event and to the static culture event keep this instance
		// referenced for as long as those publishers live.
		_monitorService.ServerAvailabilityChanged += OnServerAvailabilityChanged;
		// A profile added, edited or deleted elsewhere reaches the lists and grid on the next load;
		// one added from this grid is selected by AddProfileAsync itself.
		_configService.ProfilesChanged += (_, _) => { if (!_isSourceEditorOpen) _isLoaded = _areSourceOptionsLoaded = _areSharedSourceOptionsLoaded = false; };
		
		Localizer.CultureChanged += OnCultureChanged;
		NotifyNextSourceChanged();
	}

	#region Работа с раскладкой
	/// <summary>
	/// Одна колонка.
	/// </summary>
	[RelayCommand]
	private async Task SetOneColumn()
	{
		await SetColumnCountAsync(1);
	}

	/// <summary>
	/// Две колонки.
	/// </summary>
	[RelayCommand]
	private async Task SetTwoColumns()
	{
		await SetColumnCountAsync(2);
	}

	/// <summary>
	/// Три колонки.
	/// </summary>
	[RelayCommand]
	private async Task SetThreeColumns()
	{
		await SetColumnCountAsync(3);
	}

	/// <summary>
	/// Применяет количество колонок и с задержкой сохраняет его в настройках.
	/// </summary>
	private async Task SetColumnCountAsync(int columnCount)
	{
		// Values outside 1..3 are clamped, so 0 saves as 1 and 5 saves as 3.
		var normalizedColumnCount = Math.Clamp(columnCount, 1, 3);
		var newDisplayMode = GetDisplayModeFromColumnCount(normalizedColumnCount);

		if (DisplayMode != newDisplayMode)
		{
			DisplayMode = newDisplayMode;
		}

		// Each call takes a new version; after the 120 ms pause only the newest call saves, so
		// tapping 1, 2, 3 in quick succession writes only 3 to the settings.
		var saveVersion = Interlocked.Increment(ref _columnSettingsSaveVersion);

		// The display mode is applied at once; only the write to settings is delayed and
		// coalesced.
		await Task.Delay(120);

		if (saveVersion != Volatile.Read(ref _columnSettingsSaveVersion))
		{
			return;
		}

		await _columnSettingsSaveLock.WaitAsync();

		try
		{
			// The version is checked again under the lock because a newer call may have started
			// while this one waited for it.
			if (saveVersion != Volatile.Read(ref _columnSettingsSaveVersion))
			{
				return;
			}

			await _configService.UpdateCamerasColumnCountAsync(normalizedColumnCount);
		}
		catch (Exception ex)
		{
			Console.WriteLine($"[CAMERAS] Failed to save " +
				$"column count: {ex}");
		}
		finally
		{
			_columnSettingsSaveLock.Release();
		}
	}

	/// <summary>
	/// Переводит количество колонок в соответствующий режим отображения.
	/// </summary>
	private static CamerasDisplayMode GetDisplayModeFromColumnCount(int columnCount)
	{
		return columnCount switch
		{
			1 => CamerasDisplayMode.FlatOneColumn,
			2 => CamerasDisplayMode.FlatTwoColumns,
			3 => CamerasDisplayMode.FlatThreeColumns,
			_ => CamerasDisplayMode.FlatTwoColumns,
		};
	}

	partial void OnDisplayModeChanged(CamerasDisplayMode value)
	{
		OnPropertyChanged(nameof(ColumnCount));
		OnPropertyChanged(nameof(IsOneColumn));
		OnPropertyChanged(nameof(IsTwoColumns));
		OnPropertyChanged(nameof(IsThreeColumns));
		OnPropertyChanged(nameof(CanUseThreeColumns));
		OnPropertyChanged(nameof(LoaderSize));
		OnPropertyChanged(nameof(CameraTitleFontSize));
		OnPropertyChanged(nameof(CameraTitlePadding));

		// The monitor is told the new column count straight away so stream quality follows the
		// layout.
		_cameraMonitorService.ConfigureMultiView(ColumnCount);

		// Cell sizes are recomputed only once the list width is known; before the first
		// measurement the width is 0.
		if (LastCollectionViewWidth > 0)
		{
			// The spacing of 10 here must match the horizontal spacing the view passes to
			// UpdateCellSizes.
			UpdateCellSizes(LastCollectionViewWidth, 10d);
		}

		VisibleCamerasRefreshRequested?.Invoke();
	}
	#endregion

	#region Выбор источника
	/// <summary>
	/// Переход в секцию "Все камеры".
	/// </summary>
	[RelayCommand]
	private async Task ShowAllCamerasAsync()
	{
		SelectedSourceSection = CamerasSourceSection.AllCameras;

		var option = AllCamerasSourceOption;

		// When "all cameras" is already current only the section is saved; reloading would restart
		// every stream.
		if (option is null || option.IsSelected)
		{
			await SaveCamerasSourceSelectionAsync(_source, SelectedSourceSection);
			return;
		}

		await SelectSourceAsync(option);
	}

	/// <summary>
	/// Переход в секцию серверов.
	/// </summary>
	[RelayCommand]
	private async Task ShowServersAsync()
	{
		SelectedSourceSection = CamerasSourceSection.Servers;
		await SaveCamerasSourceSelectionAsync(_source, SelectedSourceSection);
	}

	/// <summary>
	/// Переход в секцию профилей.
	/// </summary>
	[RelayCommand]
	private async Task ShowProfilesAsync()
	{
		SelectedSourceSection = CamerasSourceSection.Profiles;
		await SaveCamerasSourceSelectionAsync(_source, SelectedSourceSection);
	}

	/// <summary>
	/// Переключает экран на выбранный источник камер.
	/// </summary>
	[RelayCommand]
	private async Task SelectSourceAsync(CamerasSourceOption? option)
	{
		if (option is null) return;

		// The option from the lists is preferred over the passed instance so the selection mark is
		// set on the object the UI shows.
		var targetOption = GetAllSourceOptions().FirstOrDefault(currentOption =>
			IsSameSource(currentOption.Source, option.Source)) ?? option;

		SelectedSourceSection = GetSourceSection(targetOption.Source.Type);

		// Choosing the current source only updates the highlight; cameras are not reloaded.
		if (IsSameSource(_source, targetOption.Source))
		{
			SetSelectedSourceOption(targetOption);
			return;
		}

		// A switch during loading is ignored, and the check is repeated under the lock because
		// another switch may have been loading while this one waited.
		if (IsLoading) return;

		await _sourceSwitchLock.WaitAsync();

		try
		{
			if (IsLoading) return;

			// Streams are stopped before the source changes so old cameras stop before the new
			// ones start.
			CamerasCollectionMonitorStop();

			_source = targetOption.Source;
			NotifyNextSourceChanged();
			// Resetting the flag forces LoadCamerasAsync to fetch cameras instead of only
			// restarting monitoring.
			_isLoaded = false;
			// Clearing search schedules a delayed filter; ClearCameraCollections and the load
			// below refill the list anyway.
			SearchText = string.Empty;
			PageTitle = GetSourceTitle();
			SetSelectedSourceOption(targetOption);

			await SaveCamerasSourceSelectionAsync(_source, SelectedSourceSection);

			ClearCameraCollections();
			await LoadCamerasAsync();
			// The option lists may have been rebuilt during the load, so selection is reapplied to
			// the current instances.
			SelectCurrentSourceOption();

			VisibleCamerasRefreshRequested?.Invoke();
		}
		catch (Exception ex)
		{
			Console.WriteLine($"[CAMERAS] Failed to switch source. " +
				$"Type={targetOption.Source.Type}, " +
				$"Title={targetOption.Title}: {ex}");
		}
		finally
		{
			_sourceSwitchLock.Release();
		}
	}

	/// <summary>
	/// Открывает добавление сервера и переключается на него.
	/// </summary>
	[RelayCommand]
	private async Task AddServerAsync()
	{
		if (_isSourceEditorOpen || IsLoading)
		{
			return;
		}

		_isSourceEditorOpen = true;

		try
		{
			var page = new AddServerPage(_configService, _apiService);
			// The result task is taken before pushing the modal page so the result is observed
			// even if the page completes while it is being shown.
			var resultTask = page.ShowAsync();

			await Application.Current!.Windows[0].Page!.Navigation.PushModalAsync(page);

			var server = await resultTask;

			if (server is null) return;

			await _configService.AddServerAsync(server);
			_monitorService.Servers?.Add(server);

			var source = CamerasPageSource.FromServer(server);

			AddSourceOption(source);
			NotifySourceOptionsChanged();

			SelectedSourceSection = CamerasSourceSection.Servers;

			var option = ServerSourceOptions.FirstOrDefault(currentOption =>
				IsSameSource(currentOption.Source, source));

			if (option is not null)
			{
				// SelectSourceAsync runs while _isSourceEditorOpen is still set, which blocks a
				// second editor from opening during the switch.
				await SelectSourceAsync(option);
			}

			// A new server can bring new shared profiles, so the loaded flag is cleared and they
			// are fetched again in the background.
			_areSharedSourceOptionsLoaded = false;

			var configuredServers = await _configService.GetServersAsync();
			_ = LoadSharedSourceOptionsAsync(configuredServers);
		}
		catch (Exception ex)
		{
			Console.WriteLine($"[CAMERAS] Adding server failed: {ex}");
		}
		finally
		{
			_isSourceEditorOpen = false;
		}
	}

	/// <summary>
	/// Открывает добавление профиля и переключается на него.
	/// </summary>
	[RelayCommand]
	private async Task AddProfileAsync()
	{
		if (_isSourceEditorOpen || IsLoading)
		{
			return;
		}

		_isSourceEditorOpen = true;

		try
		{
			var page = new AddProfilePage(_configService);
			var resultTask = page.ShowAsync();

			await Shell.Current.Navigation.PushModalAsync(page);

			var createdProfile = await resultTask;

			if (createdProfile is null) return;

			var source = CamerasPageSource.FromProfile(createdProfile);

			AddSourceOption(source);
			NotifySourceOptionsChanged();

			SelectedSourceSection = CamerasSourceSection.Profiles;

			var option = ProfileSourceOptions.FirstOrDefault(currentOption =>
				IsSameSource(currentOption.Source, source));

			if (option is not null)
			{
				await SelectSourceAsync(option);
			}
		}
		catch (Exception ex)
		{
			Console.WriteLine($"[CAMERAS] " +
				$"Adding profile failed: {ex}");
		}
		finally
		{
			_isSourceEditorOpen = false;
		}
	}

	partial void OnSelectedSourceSectionChanged(CamerasSourceSection value)
	{
		OnPropertyChanged(nameof(IsAllCamerasSection));
		OnPropertyChanged(nameof(IsServersSection));
		OnPropertyChanged(nameof(IsProfilesSection));
		OnPropertyChanged(nameof(IsServersPanelVisible));
		OnPropertyChanged(nameof(IsProfilesPanelVisible));
		OnPropertyChanged(nameof(IsServerSourceListVisible));
		OnPropertyChanged(nameof(IsProfileSourceListVisible));
		OnPropertyChanged(nameof(IsServerEmptyStateVisible));
		OnPropertyChanged(nameof(IsProfileEmptyStateVisible));
	}
	#endregion

	#region Переход на CameraPage
	/// <summary>
	/// Команда открытия плеера.
	/// </summary>
	public IAsyncRelayCommand<Camera> OpenCameraCommand { get; }

	/// <summary>
	/// Открывает одиночный просмотр камеры.
	/// </summary>
	private async Task OpenCameraAsync(Camera? camera)
	{
		if (camera is null) return;

		// Only cameras whose server is in the current source's server list can be opened;
		// otherwise the tap does nothing.
		var server = _servers.FirstOrDefault(currentServer => currentServer.ID == camera.ServerID);

		if (server is null) return;

		// Перед переходом текущий экран останавливается.
		// Иначе обе страницы могут одновременно держать сетевые видеопотоки.
		CamerasCollectionMonitorStop();

		var cameraList = AllCameras.ToList();
		// The camera list and index are passed so the player can step between cameras in the same
		// order as this screen; the index is -1 if the ID is not found.
		var currentIndex = cameraList.FindIndex(x => x.CameraID == camera.CameraID);

		await Shell.Current.Navigation.PushAsync(new CameraPage(server, camera, _apiService, _httpClientFactory, cameraList, currentIndex));
	}
	#endregion

	#region Загрузка данных
	/// <summary>
	/// Загружает камеры текущего источника и запускает их просмотр.
	/// </summary>
	private async Task LoadCamerasAsync()
	{
		if (IsLoading) return;

		await EnsureDisplayModeLoadedAsync();

		// An already loaded source only restarts monitoring, e.g. when the page appears again
		// after returning from the player.
		if (_isLoaded)
		{
			await CamerasCollectionMonitorStartAsync();
			return;
		}

		try
		{
			// IsLoading also guards SelectSourceAsync, the add commands and OpenNextSourceAsync
			// against starting during a load.
			IsLoading = true;

			await EnsureSourceOptionsLoadedAsync();

			ClearCameraCollections();

			var sourceData = await LoadSourceCamerasAsync();

			_servers.AddRange(sourceData.Servers);

			foreach (var camera in sourceData.Cameras)
			{
				AllCameras.Add(camera);
			}

			// The flag is set before the filter and the monitor start, so a failure in monitoring
			// still resets it through the catch.
			_isLoaded = true;

			ApplyCameraFilter();

			await CamerasCollectionMonitorStartAsync();
		}
		catch (Exception ex)
		{
			_isLoaded = false;

			Console.WriteLine($"[CAMERAS] Source loading failed. " +
				$"Type={_source.Type}, " +
				$"Title={_source.Title}: {ex}");

			// The exception is logged and rethrown, so LoadCamerasCommand and SelectSourceAsync
			// see the failure.
			throw;
		}
		finally
		{
			IsLoading = false;
		}
	}

	partial void OnIsLoadingChanged(bool value)
	{
		NotifyCameraListStateChanged();
	}

	/// <summary>
	/// Применение ширины колонок у камер.
	/// </summary>
	public void UpdateCellSizes(double collectionViewWidth, double horizontalSpacing)
	{
		// A zero or negative width comes from a view not yet measured and is ignored so the last
		// good size is kept.
		if (collectionViewWidth <= 0)
		{
			return;
		}

		LastCollectionViewWidth = collectionViewWidth;

		// Gaps exist only between columns: width 360 with spacing 10 and 3 columns gives (360 −
		// 20) / 3 ≈ 113.3 wide and 113.3 × 9 / 16 ≈ 63.8 high.
		var totalSpacing = horizontalSpacing * (ColumnCount - 1);
		var itemWidth = (collectionViewWidth - totalSpacing) / ColumnCount;

		CellWidth = itemWidth;
		// Cells keep a 16:9 aspect ratio.
		CellHeight = itemWidth * 9d / 16d;
	}
	#endregion

	#region Логика просмотра камер
	/// <summary>
	/// Старт просмотра превьюшек камер.
	/// </summary>
	public async Task CamerasCollectionMonitorStartAsync()
	{
		var settings = await _configService.GetSettingsAsync();
		
		// Old errors are cleared so previews do not show a stale message after a restart.
		foreach (var cam in AllCameras)
			cam.ErrorMessage = null;
			
		_cameraMonitorService.ConfigureMultiView(ColumnCount);
		_cameraMonitorService.ConfigureMultiViewLowLatency(settings.IsMultiViewLowLatencyEnabled);
		_cameraMonitorService.SetServers(_servers);
		_cameraMonitorService.SetCameras(AllCameras);
		_cameraMonitorService.StartMonitoring(settings.IsPreviewMode);
		// SetCameras empties the visible set, so the page reports it again.
		VisibleCamerasRefreshRequested?.Invoke();
	}

	/// <summary>
	/// Стоп просмотра превьюшек камер.
	/// </summary>
	public void CamerasCollectionMonitorStop()
	{
		_cameraMonitorService.StopMonitoring();
	}

	/// <summary>
	/// Обновление только видимых камер.
	/// </summary>
	public void UpdateVisibleCameras(List<Camera> visibleCameras)
	{
		_cameraMonitorService.SetVisibleCameras(
			visibleCameras,
			multiModeState: true);
	}

	public async Task ReconnectCameraStreamsAsync()
	{
		var settings = await _configService.GetSettingsAsync();

		// Existing connections are dropped first; the monitor is then fully reconfigured as in a
		// normal start and the cameras are marked as reconnecting.
		_cameraMonitorService.ForceReconnect();

		_cameraMonitorService.ConfigureMultiView(ColumnCount);
		_cameraMonitorService.ConfigureMultiViewLowLatency(settings.IsMultiViewLowLatencyEnabled);
		_cameraMonitorService.SetServers(_servers);
		_cameraMonitorService.SetCameras(AllCameras);
		_cameraMonitorService.MarkReconnecting(AllCameras);

		_cameraMonitorService.StartMonitoring(settings.IsPreviewMode);
		VisibleCamerasRefreshRequested?.Invoke();
	}

	/// <summary>
	/// Уходит в фон.
	/// </summary>
	public void PrepareForBackground()
	{
		_cameraMonitorService.PrepareForBackground();
	}

	/// <summary>
	/// async void because it is an event handler; ReconnectCameraStreamsAsync is not guarded here,
	/// so an exception from it is not caught in this method.
	/// </summary>
	private async void OnServerAvailabilityChanged(Server server, bool isAvailable)
	{
		var cameras = AllCameras.Where(x => x.ServerID == server.ID).ToList();
		if (cameras.Count == 0) return;

		// When a server becomes unavailable its cameras drop their snapshot and show a connection
		// error, and only that server's streams stop.
		if (!isAvailable)
		{
			foreach (var cam in cameras)
			{
				cam.IsReconnecting = false;
				cam.SnapshotBytes = null;
				cam.ErrorMessage = Localizer.GetString("CameraMonitorService_ConnectionError");
			}

			_cameraMonitorService.StopServerStreams(server.ID);
			return;
		}

		// When the server returns, its cameras show reconnecting and all streams are restarted,
		// not only this server's.
		foreach (var cam in cameras)
		{
			cam.IsReconnecting = true;
			cam.ErrorMessage = null;
			cam.SnapshotBytes = null;
		}

		await ReconnectCameraStreamsAsync();
	}
	#endregion

	#region Поиск по всем камерам.
	/// <summary>
	/// Поиск камер.
	/// </summary>
	private void ApplyCameraFilter()
	{
		// SearchText is trimmed, so "  cam " matches like "cam"; an empty or blank query shows
		// every camera.
		var text = SearchText?.Trim();

		IEnumerable<Camera> filtered = AllCameras;

		if (!string.IsNullOrWhiteSpace(text))
		{
			filtered = filtered.Where(camera =>
			{
				var matchesName =
					!string.IsNullOrWhiteSpace(camera.Name) &&
					camera.Name.Contains(text, StringComparison.OrdinalIgnoreCase);

				// The ID is matched on its lowercase D-format text, case-insensitively; an empty
				// ID never matches.
				var matchesId =
					camera.CameraID != Guid.Empty &&
					camera.CameraID.ToString().Contains(text, StringComparison.OrdinalIgnoreCase);

				return matchesName || matchesId;
			});
		}

		var filteredCameras = filtered.ToList();
		SynchronizeCameraCollection(FilteredAllCameras, filteredCameras);

		NotifyCameraListStateChanged();

		// Всегда рисуем только видимые элементы.
		VisibleCamerasRefreshRequested?.Invoke();
	}

	partial void OnSearchTextChanged(string value)
	{
		ScheduleCameraFilter(value);
	}
	#endregion

	#region Заголовок страниц
	/// <summary>
	/// Обновляет заголовок отображаемого источника.
	/// </summary>
	private string GetSourceTitle()
	{
		if (_source.Type == CamerasSourceType.AllCameras)
		{
			return Localizer.GetString("CamerasViewModel_AllCamerasTitle");
		}

		// A blank source title falls back to the "all cameras" title.
		if (!string.IsNullOrWhiteSpace(_source.Title))
		{
			return _source.Title!;
		}

		return Localizer.GetString("CamerasViewModel_AllCamerasTitle");
	}
	#endregion

	#region Список всех камер по выбранному источнику

	/// <summary>
	/// Загружает список серверов и камер для выбранного источника.
	/// </summary>
	private async Task<(List<Server> Servers, List<Camera> Cameras)> LoadSourceCamerasAsync()
	{
		var configuredServers = await _configService.GetServersAsync();

		// Only the Servers page started the availability monitor, whose events this screen uses.
		if (!_monitorService.IsStarted && configuredServers.Count > 0)
		{
			_monitorService.SetServers(new ObservableCollection<Server>(configuredServers));
			_ = _monitorService.InitializeAsync();
		}

		switch (_source.Type)
		{
			case CamerasSourceType.AllCameras:
			{
				var allCameras = new List<Camera>();

				// Servers are queried one after another; one that cannot be reached shows the
				// cameras stored for it.
				foreach (var server in configuredServers)
				{
					var (loaded, serverCameras) = await _apiService.TryGetCamerasAsync(server);
					// The stored cameras are what profiles are made from.
					if (loaded) await _configService.SyncServerCamerasAsync(server, serverCameras, true);
					else serverCameras = (await _configService.GetCamerasAsync()).Where(camera => camera.ServerID == server.ID).ToList();

					foreach (var camera in serverCameras)
					{
						// ServerID is stamped on each camera because the monitor and
						// OpenCameraAsync link cameras to servers by it.
						camera.ServerID = server.ID;
					}

					allCameras.AddRange(serverCameras);
				}

				return (configuredServers, allCameras);
			}

			case CamerasSourceType.Server:
			{
				var sourceServer = _source.Server ??
					throw new InvalidOperationException(Localizer.GetString("CamerasViewModel_NoServerSpecified"));

				// The stored copy of the server is preferred over the one carried by the source so
				// later edits to the server are used.
				var server = configuredServers.FirstOrDefault(x => x.ID == sourceServer.ID) ??
					sourceServer;

				var serverCameras = await _apiService.GetCamerasAsync(server);

				foreach (var camera in serverCameras)
				{
					camera.ServerID = server.ID;
				}

				return (new List<Server> { server }, serverCameras);
			}

			case CamerasSourceType.LocalProfile:
			{
				var profile = _source.Profile ??
					throw new InvalidOperationException(Localizer.GetString("CamerasViewModel_NoLocalProfileSourceSpecified"));

				if (profile.ID <= 0)
				{
					throw new InvalidOperationException(Localizer.GetString("CamerasViewModel_NoLocalProfileID"));
				}

				var profileCameras = await _configService.GetProfileCamerasAsync(profile.ID);
				// A local profile lists its own cameras; only configured servers that hold at
				// least one of them are returned.
				var profileServerIds = profileCameras.Select(camera => camera.ServerID).ToHashSet();

				var profileServers = configuredServers
					.Where(server => profileServerIds.Contains(server.ID))
					.ToList();

				return (profileServers, profileCameras);
			}

			case CamerasSourceType.SharedProfile:
			{
				var sharedProfile = _source.Profile ??
					throw new InvalidOperationException(Localizer.GetString("CamerasViewModel_NoSharedProfileSpecified"));

				if (!sharedProfile.ServerID.HasValue)
				{
					throw new InvalidOperationException(Localizer.GetString("CamerasViewModel_ForSharedProfileServerIsNotSpecified"));
				}

				var profileServerId = sharedProfile.ServerID.Value;
				var profileServer = configuredServers.FirstOrDefault(server => server.ID == profileServerId);

				// A shared profile whose server has since been removed shows an empty list rather
				// than failing.
				if (profileServer is null)
				{
					return (new List<Server>(), new List<Camera>());
				}

				// A null ID list counts as empty and empty GUIDs are dropped, so such a profile
				// shows no cameras.
				var profileCameraIds = (sharedProfile.CameraIDs ?? new List<Guid> { }).Where(cameraId => cameraId != Guid.Empty).ToHashSet();
				var cameras = await _apiService.GetCamerasAsync(profileServer);

				// When the server returns no cameras, the cameras cached locally for that server
				// are used.
				if (cameras.Count > 0)
				{
					foreach (var camera in cameras)
					{
						camera.ServerID = profileServer.ID;
					}
				}
				else
				{
					var cachedCameras = await _configService.GetCamerasAsync();

					cameras = cachedCameras
						.Where(camera => camera.ServerID == profileServer.ID)
						.ToList();
				}

				var visibleProfileCameras = cameras
					.Where(camera => profileCameraIds.Contains(camera.CameraID))
					.ToList();

				return (new List<Server> { profileServer }, visibleProfileCameras);
			}

			default:
				throw new ArgumentOutOfRangeException(nameof(_source.Type), _source.Type,
					Localizer.GetString("CamerasViewModel_UnknownSource"));
		}
	}

	/// <summary>
	/// Загружает и отображает список общих профилей.
	/// </summary>
	private async Task LoadSharedSourceOptionsAsync(IReadOnlyCollection<Server> servers)
	{
		if (_areSharedSourceOptionsLoaded)
		{
			return;
		}

		await _sharedProfilesLoadLock.WaitAsync();

		try
		{
			if (_areSharedSourceOptionsLoaded)
			{
				return;
			}

			// Loading can be turned off in settings; the flag is still set so later calls return
			// at once.
			var settings = await _configService.GetSettingsAsync();

			if (!settings.IsSharedViewProfilesNeedToLoad)
			{
				_areSharedSourceOptionsLoaded = true;
				return;
			}

			var localCameras = await _configService.GetCamerasAsync();

			var loadingTasks = servers.Select(server =>
				LoadSharedProfilesFromServerAsync(server, localCameras));

			// Servers are queried in parallel; a failing server contributes an empty list.
			var loadedProfiles = (await Task.WhenAll(loadingTasks))
				.SelectMany(profiles => profiles)
				.OrderBy(profile => profile.Name, StringComparer.OrdinalIgnoreCase)
				.ToList();

			// Option lists are bound to the UI, so they are changed on the main thread.
			await MainThread.InvokeOnMainThreadAsync(() =>
			{
				foreach (var profile in loadedProfiles)
				{
					AddSourceOption(
						CamerasPageSource.FromProfile(profile));
				}

				// SelectCurrentSourceOption resets the section to the source type; the root screen
				// puts back the section the user had open.
				var requestedSection = SelectedSourceSection;

				SelectCurrentSourceOption();

				// Стартовый экран сохраняет выбранную секцию.
				if (_isRootEntry)
				{
					SelectedSourceSection = requestedSection;
				}

				NotifySourceOptionsChanged();
			});

			// The flag is set only on success; after an error the next call tries again.
			_areSharedSourceOptionsLoaded = true;
		}
		catch (Exception ex)
		{
			// Источник уже открыт; список профилей можно загрузить при следующем переходе.
			Console.WriteLine($"[CAMERAS] Shared profiles " +
				$"loading failed: {ex}");
		}
		finally
		{
			_sharedProfilesLoadLock.Release();
		}
	}

	/// <summary>
	/// Загружает общие профили конкретного сервера.
	/// </summary>
	private async Task<List<Profile>> LoadSharedProfilesFromServerAsync(
		Server server,
		IReadOnlyCollection<Camera> localCameras)
	{
		var result = new List<Profile>();

		try
		{
			var sharedProfiles = await _apiService.GetSharedViewProfilesAsync(server);
			var serverCameraIds = localCameras
				.Where(camera => camera.ServerID == server.ID)
				.Select(camera => camera.CameraID)
				.ToHashSet();

			foreach (var serverProfile in sharedProfiles)
			{
				var cameraIds = (serverProfile.CameraIDs ?? new List<Guid>())
					.Where(cameraId => cameraId != Guid.Empty)
					.Distinct()
					.ToList();

				if (cameraIds.Count == 0)
				{
					continue;
				}

				var sharedCameraIds = cameraIds.ToHashSet();
				// A shared profile named like its server and holding exactly that server's cached
				// cameras is treated as a copy of the server and skipped.
				var isAutomaticServerProfile =
					string.Equals(serverProfile.Name?.Trim(), server.Name?.Trim(),
						StringComparison.OrdinalIgnoreCase) &&
					serverCameraIds.Count > 0 &&
					sharedCameraIds.SetEquals(serverCameraIds);

				if (isAutomaticServerProfile)
				{
					continue;
				}

				// With cached cameras known, only profile cameras present in the cache are
				// counted, and a profile with none of them is dropped; without a cache the
				// profile's own ID count is used.
				var cameraCount = serverCameraIds.Count > 0
					? serverCameraIds.Count(cameraId => sharedCameraIds.Contains(cameraId))
					: sharedCameraIds.Count;

				if (cameraCount == 0)
				{
					continue;
				}

				result.Add(new Profile
				{
					ID = 0,
					ProfileID = serverProfile.ID,
					Name = serverProfile.Name,
					Description = string.Empty,
					IsCommon = true,
					ServerID = server.ID,
					CameraCount = cameraCount,
					CameraIDs = cameraIds
				});
			}
		}
		catch (Exception ex)
		{
			// Ошибка одного сервера не должна мешать общим профилям других серверов.
			Console.WriteLine($"[CAMERAS] Failed to load shared " +
				$"profiles from server {server.ID}: {ex.Message}");
		}

		return result;
	}

	/// <summary>
	/// Отменяет предыдущую задержку фильтрации.
	/// </summary>
	private CancellationTokenSource? _searchFilterCts;

	/// <summary>
	/// Ждёт 250 мс и применяет поиск.
	/// </summary>
	/// <param name="searchText">Поисковый запрос.</param>
	private void ScheduleCameraFilter(string searchText)
	{
		// Each keystroke cancels the pending filter so only the last pause of 250 ms runs
		// ApplyCameraFilter; typing "cam1" quickly yields one filter pass, not four.
		_searchFilterCts?.Cancel();
		_searchFilterCts?.Dispose();

		var cts = new CancellationTokenSource();
		_searchFilterCts = cts;

		_ = ApplyCameraFilterDelayedAsync(searchText, cts);
	}

	/// <summary>
	/// Задержка фильтрации.
	/// </summary>
	/// <param name="expectedSearchText">Поисковый запрос.</param>
	/// <param name="cts">Источник отмены задержки.</param>
	private async Task ApplyCameraFilterDelayedAsync(
		string expectedSearchText,
		CancellationTokenSource cts)
	{
		try
		{
			await Task.Delay(
				millisecondsDelay: 250,
				cancellationToken: cts.Token);

			// Cancellation can arrive right after the delay completes without throwing, so the
			// token is checked again before switching threads.
			if (cts.IsCancellationRequested)
				return;

			await MainThread.InvokeOnMainThreadAsync(() =>
			{
				if (cts.IsCancellationRequested)
					return;

				// The text can change again between the delay and the main-thread hop; filtering
				// is applied only when the request still matches what the user sees.
				if (SearchText != expectedSearchText)
					return;

				ApplyCameraFilter();
			});
		}
		catch (OperationCanceledException)
		{
			// Пользователь успел ещё что-то ввести.
			// Новый таймер уже запущен.
		}
		catch (Exception ex)
		{
			Console.WriteLine(
				$"[CAMERAS] Search filtering failed: {ex}");
		}
		finally
		{
			// Only the current owner clears the shared field; a newer search may already have
			// replaced it with its own source, which must stay reachable so the next keystroke can
			// cancel it.
			if (ReferenceEquals(_searchFilterCts, cts))
			{
				_searchFilterCts = null;
			}

			cts.Dispose();
		}
	}
	#endregion

	/// <summary>
	/// Синхронизирует видимую коллекцию камер без полной очистки списка.
	/// </summary>
	private static void SynchronizeCameraCollection(ObservableCollection<Camera> target, IReadOnlyList<Camera> source)
	{
		// When the count and every reference match, nothing is raised, so the view keeps its
		// scroll position and visible previews.
		if (target.Count == source.Count)
		{
			var sameOrder = true;

			for (var i = 0; i < source.Count; i++)
			{
				if (!ReferenceEquals(target[i], source[i]))
				{
					sameOrder = false;
					break;
				}
			}

			if (sameOrder)
			{
				return;
			}
		}

		// Removals go from the end so earlier indexes stay valid while items are removed.
		for (var i = target.Count - 1; i >= 0; i--)
		{
			// Membership is tested by Camera equality through List.Contains, while the ordering
			// pass below compares references.
			if (!source.Contains(target[i]))
			{
				target.RemoveAt(i);
			}
		}

		// Each position i is then made to hold source[i], either by moving an existing item or
		// inserting a new one; after the loop the first source.Count items match source in order.
		for (var i = 0; i < source.Count; i++)
		{
			var camera = source[i];

			if (i < target.Count && ReferenceEquals(target[i], camera))
			{
				continue;
			}

			var currentIndex = target.IndexOf(camera);

			if (currentIndex >= 0)
			{
				target.Move(currentIndex, i);
			}
			else
			{
				target.Insert(i, camera);
			}
		}

		// Any leftover tail beyond source.Count is trimmed so the target ends with exactly the
		// source items.
		while (target.Count > source.Count)
		{
			target.RemoveAt(target.Count - 1);
		}
	}

	/// <summary>
	/// Следующий источник того же типа.
	/// </summary>
	public CamerasSourceOption? NextSourceOption
	{
		get
		{
			IReadOnlyList<CamerasSourceOption> options;

			switch (_source.Type)
			{
				case CamerasSourceType.Server:
					options = ServerSourceOptions;
					break;

				case CamerasSourceType.LocalProfile:
				case CamerasSourceType.SharedProfile:
					options = ProfileSourceOptions;
					break;

				default:
					return null;
			}

			// With zero or one option of the current type there is nothing to step to, so the
			// action is hidden.
			if (options.Count <= 1)
			{
				return null;
			}

			var currentIndex = -1;

			for (var i = 0; i < options.Count; i++)
			{
				if (IsSameSource(options[i].Source, _source))
				{
					currentIndex = i;
					break;
				}
			}

			// If the current source is not in the list, for example before options are loaded, no
			// next source is offered.
			if (currentIndex < 0)
			{
				return null;
			}

			// The index wraps, so with three options the one after the last is the first: (2 + 1)
			// % 3 = 0.
			return options[(currentIndex + 1) % options.Count];
		}
	}

	/// <summary>
	/// Есть ли у текущего источника другой источник того же типа.
	/// </summary>
	public bool IsNextSourceAvailable => NextSourceOption is not null;

	/// <summary>
	/// Заголовок глобального действия открытия следующего источника.
	/// </summary>
	public string NextSourceTitle => NextSourceOption?.Title ?? string.Empty;

	/// <summary>
	/// Следующий источник является общим профилем с сервера.
	/// </summary>
	public bool IsNextSourceSharedProfile => NextSourceOption?.IsSharedProfile ?? false;

	/// <summary>
	/// Порядковый номер следующего источника.
	/// </summary>
	public string NextSourcePositionText
	{
		get
		{
			var nextOption = NextSourceOption;

			if (nextOption is null)
			{
				return string.Empty;
			}

			// Every non-server type reads the profile list here; this is reached only after
			// NextSourceOption returned a value, which happens only for server or profile sources.
			IReadOnlyList<CamerasSourceOption> options = _source.Type == CamerasSourceType.Server
				? ServerSourceOptions
				: ProfileSourceOptions;

			var index = -1;

			for (var i = 0; i < options.Count; i++)
			{
				if (ReferenceEquals(options[i], nextOption))
				{
					index = i;
					break;
				}
			}

			if (index < 0)
			{
				return string.Empty;
			}

			// Position is 1-based, e.g. the next option at index 0 of 4 shows "1 / 4".
			return $"{index + 1} / {options.Count}";
		}
	}

	/// <summary>
	/// Команда открытия следующего сервера или профиля.
	/// </summary>
	[RelayCommand]
	private async Task OpenNextSourceAsync()
	{
		if (IsLoading)
		{
			return;
		}

		var nextOption = NextSourceOption;

		if (nextOption is null)
		{
			return;
		}

		await SelectSourceAsync(nextOption);

		ScrollToHeaderRequested?.Invoke();
	}

	/// <summary>
	/// Запрос прокрутки к заголовку после перехода по источникам.
	/// </summary>
	public Action? ScrollToHeaderRequested;

	/// <summary>
	/// Подпись действия перехода к следующему источнику.
	/// </summary>
	public string NextSourceCaption => _source.Type switch
	{
		CamerasSourceType.Server => Localizer
			.GetString("CamerasViewModel_NextServer"),
		CamerasSourceType.LocalProfile => Localizer
			.GetString("CamerasViewModel_NextProfile"),
		CamerasSourceType.SharedProfile => Localizer
			.GetString("CamerasViewModel_NextProfile"),
		_ => string.Empty,
	};

	/// <summary>
	/// Иконка действия перехода по источникам.
	/// </summary>
	public string NextSourceIcon
	{
		get
		{
			return _source.Type == CamerasSourceType.Server ? "\uf233" : "\uf009";
		}
	}

	/// <summary>
	/// Обновляет вычисляемые данные секции перехода по источникам.
	/// </summary>
	private void NotifyNextSourceChanged()
	{
		OnPropertyChanged(nameof(NextSourceOption));
		OnPropertyChanged(nameof(IsNextSourceAvailable));
		OnPropertyChanged(nameof(NextSourceTitle));
		OnPropertyChanged(nameof(NextSourceCaption));
		OnPropertyChanged(nameof(NextSourceIcon));
		OnPropertyChanged(nameof(IsNextSourceSharedProfile));
		OnPropertyChanged(nameof(NextSourcePositionText));
	}

	private void NotifyCameraListStateChanged()
	{
		OnPropertyChanged(nameof(IsCameraListEmpty));
		OnPropertyChanged(nameof(IsEmptySourceLoading));
		OnPropertyChanged(nameof(IsNoCamerasStateVisible));
	}

	/// <summary>
	/// Формирует стабильный ключ источника для раскладки.
	/// </summary>
	private static string? GetCamerasSourceKey(CamerasPageSource source)
	{
		ArgumentNullException.ThrowIfNull(source);

		switch (source.Type)
		{
			case CamerasSourceType.AllCameras:
				return AllCamerasSourceKey;

			case CamerasSourceType.Server:
				var server = source.Server;

				// Sources without a valid positive ID get no key and are therefore not saved.
				if (server is null || server.ID <= 0)
				{
					return null;
				}

				return $"{ServerSourceKeyPrefix}{server.ID}";

			case CamerasSourceType.LocalProfile:
				var localProfile = source.Profile;

				if (localProfile is null || localProfile.ID <= 0)
				{
					return null;
				}

				return $"{LocalProfileSourceKeyPrefix}{localProfile.ID}";

			case CamerasSourceType.SharedProfile:
				var sharedProfile = source.Profile;

				if (sharedProfile is null ||
					!sharedProfile.ServerID.HasValue ||
					sharedProfile.ServerID.Value <= 0 ||
					sharedProfile.ProfileID == Guid.Empty)
				{
					return null;
				}

				// Example key: "shared-profile:7:" followed by the profile GUID in D format;
				// RestoreSavedSourceSelection matches it ordinally.
				return $"{SharedProfileSourceKeyPrefix}" +
					$"{sharedProfile.ServerID.Value}:" +
					$"{sharedProfile.ProfileID:D}";

			default:
				return null;
		}
	}

	/// <summary>
	/// Переводит секцию в стабильное значение БД.
	/// </summary>
	private static int GetStoredSourceSection(CamerasSourceSection section)
	{
		// These numbers are stored in settings; changing them breaks restoring saved sections.
		return section switch
		{
			CamerasSourceSection.Servers => 1,
			CamerasSourceSection.Profiles => 2,
			_ => 0,
		};
	}

	/// <summary>
	/// Переводит значение БД в секцию экрана.
	/// </summary>
	private static CamerasSourceSection GetSourceSectionFromStoredValue(int value)
	{
		return value switch
		{
			1 => CamerasSourceSection.Servers,
			2 => CamerasSourceSection.Profiles,
			_ => CamerasSourceSection.AllCameras,
		};
	}

	/// <summary>
	/// Сохраняет выбранный источник только для стартовой страницы.
	/// </summary>
	private async Task SaveCamerasSourceSelectionAsync(
		CamerasPageSource source,
		CamerasSourceSection section)
	{
		if (!_isRootEntry)
			return;

		var sourceKey = GetCamerasSourceKey(source);

		if (string.IsNullOrWhiteSpace(sourceKey))
			return;

		try
		{
			await _configService.UpdateCamerasSourceSelectionAsync(sourceKey, GetStoredSourceSection(section));
		}
		catch (Exception ex)
		{
			Console.WriteLine("[CAMERAS] Failed to save source selection: " + $"{ex}");
		}
	}

	/// <summary>
	/// Ищет источник по сохраненному ключу.
	/// </summary>
	private CamerasSourceOption? FindSavedSourceOption(string? savedSourceKey)
	{
		if (string.IsNullOrWhiteSpace(savedSourceKey))
		{
			return null;
		}

		return GetAllSourceOptions().FirstOrDefault(option =>
		{
			var optionKey = GetCamerasSourceKey(option.Source);

			return string.Equals(optionKey, savedSourceKey,
				StringComparison.Ordinal);
		});
	}

	/// <summary>
	/// Применяет сохраненный источник, если он существует.
	/// </summary>
	private bool RestoreSavedSourceSelection(Settings settings)
	{
		ArgumentNullException.ThrowIfNull(settings);

		if (!_isRootEntry)
		{
			// Переход в сервер или профиль задает конкретный источник явно.
			return false;
		}

		var savedOption = FindSavedSourceOption(
			settings.LastCamerasSourceKey);

		if (savedOption is null)
		{
			// Ключ мог быть удален, изменен или указывать на другой источник.
			return false;
		}

		_source = savedOption.Source;
		PageTitle = GetSourceTitle();
		SetSelectedSourceOption(savedOption);

		// Секция идет из настроек, чтобы пустой список помнил раздел.
		SelectedSourceSection = GetSourceSectionFromStoredValue(
			settings.LastCamerasSourceSection);

		return true;
	}

	/// <summary>
	/// Устанавливает выбранный пункт без зависимости от ссылочного равенства.
	/// </summary>
	private void SetSelectedSourceOption(CamerasSourceOption option)
	{
		ArgumentNullException.ThrowIfNull(option);

		CamerasSourceOption? selectionOwner = null;

		// Exactly the options matching the source by identity are marked, so a copy created
		// elsewhere still highlights the listed item.
		foreach (var currentOption in GetAllSourceOptions())
		{
			var isSelected = IsSameSource(currentOption.Source, option.Source);
			currentOption.IsSelected = isSelected;

			if (isSelected)
			{
				selectionOwner = currentOption;
			}
		}

		// If nothing in the lists matches, the passed option is kept as selected.
		SelectedSourceOption = selectionOwner ?? option;
		NotifyNextSourceChanged();
	}

	/// <summary>
	/// Проверяет, указывает ли сохраненный ключ на общий профиль с сервера.
	/// </summary>
	private static bool IsSavedSharedProfile(string? sourceKey)
	{
		// Only the key prefix is checked, so it is known before shared profiles are fetched.
		return !string.IsNullOrWhiteSpace(sourceKey) &&
			sourceKey.StartsWith(
				SharedProfileSourceKeyPrefix,
				StringComparison.Ordinal);
	}

	private void OnCultureChanged(object? sender, EventArgs e)
	{
		// 1. Заголовок страницы зависит от текущего источника камер.
		PageTitle = GetSourceTitle();

		// 2. Кнопки-переключатели.
		ByServersTitle = Localizer.GetString("CamerasViewModel_ByServersTitle");
		LayoutTypeTitle = Localizer.GetString("CamerasViewModel_LayoutTypeTitle");
		ByCamerasTitle = Localizer.GetString("CamerasViewModel_ByCamerasTitle");

		// 3. Строка поиска камер.
		CameraSearchPlaceholder = Localizer.GetString("Common_Search");

		// 4. Название пункта "Все камеры".
		if (AllCamerasSourceOption is not null)
		{
			// The "all cameras" item is the only option with a localized title; server and profile
			// titles are data.
			AllCamerasSourceOption.Title =
				Localizer.GetString("CamerasViewModel_AllCamerasCommon");
		}

		// 5. Заголовки секций списков источников.
		OnPropertyChanged(nameof(AllCamerasSectionTitle));
		OnPropertyChanged(nameof(ServersSectionTitle));
		OnPropertyChanged(nameof(ProfilesSectionTitle));
		OnPropertyChanged(nameof(EmptyServersText));
		OnPropertyChanged(nameof(EmptyProfilesText));
	}
}
