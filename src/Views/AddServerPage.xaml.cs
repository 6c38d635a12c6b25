/*
 * Collects a new server's name, host with optional port, login, password and HTTP/HTTPS choice on
 * a modal page and hands the result back as a Server through a task. The caller awaits ShowAsync.
 * The Add button validates the fields, splits host and port, asks the configuration service
 * whether the server already exists, then tests the login through the API service. ClosePageAsync
 * completes the pending task with the Server, or with null on cancel or back, and pops the page.
 * The pending task source and the closing flag are shared by every close path.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using MobileClientV2.Services;
using MobileClientV2.Models;

namespace MobileClientV2.Views;

public partial class AddServerPage : ContentPage
{
	private readonly ConfigurationService _configService;
	private readonly HttpApiService _apiService;

	/// <summary>
	/// Created lazily by ShowAsync and used once by ClosePageAsync, which clears it so a later
	/// ShowAsync hands out a fresh task.
	/// </summary>
	private TaskCompletionSource<Server> _taskCompletionSource;
	/// <summary>
	/// Set while a close is in progress so a second Cancel, Back or Add cannot complete or pop
	/// twice.
	/// </summary>
	private bool _isClosing;
	/// <summary>
	/// True only while OnPasswordTextChanged writes the cleaned text back, so the TextChanged event
	/// that the write raises is ignored.
	/// </summary>
	private bool _isUpdatingPasswordText;

	private bool _isPasswordVisible = false;
	/// <summary>
	/// Changed only through SelectProtocol and copied into the Server when Add is pressed.
	/// </summary>
	private string _protocol = "http";

	public AddServerPage(ConfigurationService configService, HttpApiService apiService)
	{
		InitializeComponent();

		// Локализация интерфейса

		Title = Localizer.GetString("AddServerPage_Title");
		AddNewServerLabel.Text = Localizer.GetString("AddServerPage_AddNewServerLabel");
		ConnectionParametersLabel.Text = Localizer.GetString("EditServerPage_ConnectionParameters");
		ProtocolLabel.Text = Localizer.GetString("EditServerPage_ProtocolLabel");
		ServerNameLabel.Text = Localizer.GetString("AddServerPage_ServerNameLabel");
		NameEntry.Placeholder = Localizer.GetString("AddServerPage_NameEntry");
		AddressLabel.Text = Localizer.GetString("AddServerPage_AddressLabel");
		IPEntry.Placeholder = Localizer.GetString("AddServerPage_IPEntry");
		LoginLabel.Text = Localizer.GetString("AddServerPage_LoginLabel");
		UsernameEntry.Placeholder = Localizer.GetString("AddServerPage_UsernameEntry");
		PasswordLabel.Text = Localizer.GetString("AddServerPage_PasswordLabel");
		PasswordEntry.Placeholder = Localizer.GetString("AddServerPage_PasswordEntry");
		AddButton.Text = Localizer.GetString("Common_Add");
		CancelButton.Text = Localizer.GetString("Common_Cancel");

		// Настройка поля IP-адреса
		IPEntry.Keyboard = Keyboard.Url;
        IPEntry.IsTextPredictionEnabled = false;
        IPEntry.IsSpellCheckEnabled = false;

		// Настройка поля для имени сервера(таблички)
		NameEntry.Keyboard = Keyboard.Default;
		NameEntry.IsTextPredictionEnabled = false;
		NameEntry.IsSpellCheckEnabled = false;

		_configService = configService;
		_apiService = apiService;

		// Applies the button colors for the default choice; the field value alone would not update
		// the visuals.
		SelectProtocol("http");
	}

    public Task<Server> ShowAsync()
    {
        // With RunContinuationsAsynchronously, the caller's code after its await does not run
        // inline inside TrySetResult in ClosePageAsync.
        _taskCompletionSource ??= new TaskCompletionSource<Server>(
            TaskCreationOptions.RunContinuationsAsynchronously);

        return _taskCompletionSource.Task;
    }

    protected override bool OnBackButtonPressed()
    {
        // Returning true cancels the default back navigation; the page closes itself with a null
        // result instead.
        _ = ClosePageAsync(null);
        return true;
    }

    private async Task ClosePageAsync(Server result)
    {
        if (_isClosing)
            return;

        _isClosing = true;

        // The source is taken and cleared before it is completed. If ShowAsync was never called it
        // is null and nobody is notified.
        var completionSource = _taskCompletionSource;
        _taskCompletionSource = null;

        completionSource?.TrySetResult(result);

        try
        {
            // Pops only when this page is the top modal, so another page is never removed.
            if (Navigation.ModalStack.Count > 0 &&
                ReferenceEquals(Navigation.ModalStack[^1], this))
            {
                await Navigation.PopModalAsync();
            }
        }
        finally
        {
            // Runs even if the pop throws, so the page can still be closed later.
            _isClosing = false;
        }
    }


    private bool IsEntriesValidated()
    {
        // All three fields are checked without an early return so every empty field shows its
        // icon. The password may be empty.
        bool isError = false;

        if (string.IsNullOrWhiteSpace(NameEntry.Text))
        {
            NameErrorIcon.IsVisible = true;
            isError = true;
        }
        else
            NameErrorIcon.IsVisible = false;

        if (string.IsNullOrWhiteSpace(IPEntry.Text))
        {
            IPErrrorIcon.IsVisible = true;
            isError = true;
        }
        else
            IPErrrorIcon.IsVisible = false;

        if (string.IsNullOrWhiteSpace(UsernameEntry.Text))
        {
            UsernameErrorIcon.IsVisible = true;
            isError = true;
        }
        else
            UsernameErrorIcon.IsVisible = false;

        if (isError)
            return false;

        return true;
    }

    private int ParsePort(string ipText)
    {
        if (string.IsNullOrWhiteSpace(ipText))
            return 11012;

        // For example, "host:8080" gives 8080. "host" or "a:b:c" do not split into exactly two
        // parts, and "host:x" does not parse, so these fall back to 11012.
        var parts = ipText.Split(':');
        if (parts.Length == 2 && int.TryParse(parts[1], out int port))
            return port;

        return 11012; //Порт по умолчанию
    }

    private string ParseIP(string ipText)
    {
        if (string.IsNullOrWhiteSpace(ipText))
            return string.Empty;

        var parts = ipText.Split(':');
        // Whatever comes before the first colon, so "host:8080" gives "host", and text without a
        // colon is returned whole.
        return parts[0];
    }

    private static bool ContainsWhitespace(string value)
    {
        foreach (var c in value)
        {
            if (char.IsWhiteSpace(c))
                return true;
        }

        return false;
    }

    private static string RemoveWhitespace(string value, int cursorPosition, out int removedBeforeCursor)
    {
        removedBeforeCursor = 0;

        if (string.IsNullOrEmpty(value))
            return string.Empty;

        // Worked example: "a b c" with the cursor at 3 drops the spaces at 1 and 3. Only index 1
        // is before the cursor, so the result is "abc" with removedBeforeCursor = 1.
        cursorPosition = Math.Clamp(cursorPosition, 0, value.Length);

        var chars = new char[value.Length];
        var writeIndex = 0;

        for (var readIndex = 0; readIndex < value.Length; readIndex++)
        {
            var current = value[readIndex];

            if (char.IsWhiteSpace(current))
            {
                if (readIndex < cursorPosition)
                    removedBeforeCursor++;

                continue;
            }

            chars[writeIndex++] = current;
        }

        return new string(chars, 0, writeIndex);
    }

    private static string RemoveWhitespace(string value)
    {
        // Uses the end of the string as the cursor, so the count is discarded. Null becomes an
        // empty string.
        return RemoveWhitespace(value, value?.Length ?? 0, out _);
    }

	private void OnPasswordTextChanged(object? sender, TextChangedEventArgs e)
    {
        // Writing entry.Text below raises this event again; the flag stops that recursion.
        if (_isUpdatingPasswordText || sender is not Entry entry)
            return;

        var currentValue = e.NewTextValue ?? string.Empty;

        if (!ContainsWhitespace(currentValue))
            return;

        var cursorPosition = entry.CursorPosition;
        var sanitizedValue = RemoveWhitespace(currentValue, cursorPosition, out var removedBeforeCursor);

        try
        {
            _isUpdatingPasswordText = true;
            entry.Text = sanitizedValue;
            // Moves the cursor back by the number of characters removed before it. In the "a b c"
            // example it goes from 3 to 2, between b and c.
            entry.CursorPosition = Math.Clamp(cursorPosition - removedBeforeCursor, 0, sanitizedValue.Length);
            entry.SelectionLength = 0;
        }
        finally
        {
            _isUpdatingPasswordText = false;
        }
    }

	private void OnEntryTextChanged(object sender, TextChangedEventArgs e)
	{
		// Hides an error icon as soon as its field is edited, so it shows only until the next
		// change.
		if (sender == NameEntry)
			NameErrorIcon.IsVisible = false;

		if (sender == IPEntry)
			IPErrrorIcon.IsVisible = false;

		if (sender == UsernameEntry)
			UsernameErrorIcon.IsVisible = false;
	}

	private async Task ShowLoadingOverlayAsync(bool show)
	{
		if (show)
		{
			NameEntry.Unfocus();
			IPEntry.Unfocus();
			UsernameEntry.Unfocus();
			PasswordEntry.Unfocus();

			// Blocks taps on the form while the overlay, made non-transparent below, catches
			// input.
			MainContent.InputTransparent = true;
			CancelButton.IsEnabled = false;
			AddButton.IsEnabled = false;

			// Reset to 0 so the fade always starts from fully transparent.
			LoadingOverlay.Opacity = 0;
			LoadingOverlay.IsVisible = true;
			LoadingOverlay.InputTransparent = false;

			await LoadingOverlay.FadeTo(1, 250, Easing.CubicIn);
		}
		else
		{
			await LoadingOverlay.FadeTo(0, 250, Easing.CubicOut);
			LoadingOverlay.IsVisible = false;
			LoadingOverlay.InputTransparent = true;

			MainContent.InputTransparent = false;
			CancelButton.IsEnabled = true;
			AddButton.IsEnabled = true;
		}
    }

	private void OnHttpClicked(object sender, EventArgs e)
	{
		SelectProtocol("http");
	}

	private void OnHttpsClicked(object sender, EventArgs e)
	{
		SelectProtocol("https");
	}

	private void SelectProtocol(string protocol)
	{
		_protocol = protocol;

		var isHttps = protocol == "https";
		// The application resources must hold Color values under these keys for the casts to
		// succeed.
		HttpButton.BackgroundColor = isHttps ? Colors.Transparent : (Color)Application.Current.Resources["FlyoutItemBackground"];
		HttpButton.TextColor = isHttps ? (Color)Application.Current.Resources["FontSecondary"] : (Color)Application.Current.Resources["FontPrimary"];
		HttpsButton.BackgroundColor = isHttps ? (Color)Application.Current.Resources["FlyoutItemBackground"] : Colors.Transparent;
		HttpsButton.TextColor = isHttps ? (Color)Application.Current.Resources["FontPrimary"] : (Color)Application.Current.Resources["FontSecondary"];
	}

	private async void OnAddClicked(object sender, EventArgs e)
	{
		if (!IsEntriesValidated())
			return;

		// A null password becomes "". Since null and "" are not equal, the entry is rewritten, so
		// the Server never carries whitespace or null here.
		var cleanPassword = RemoveWhitespace(PasswordEntry.Text);
		if (!string.Equals(PasswordEntry.Text, cleanPassword, StringComparison.Ordinal))
		{
			PasswordEntry.Text = cleanPassword;
		}

		var serverIP = ParseIP(IPEntry.Text);
		var serverPort = ParsePort(IPEntry.Text);
		// Built before the checks with IsAvailable true. Only the unreachable-but-confirmed path
		// changes it.
		var testServer = new Server()
		{
			Name = NameEntry.Text,
			IP = serverIP,
			Username = UsernameEntry.Text,
			Password = PasswordEntry.Text,
			Protocol = _protocol,
			Port = serverPort,
			IsAvailable = true
		};

		AddButton.IsEnabled = false;
		await ShowLoadingOverlayAsync(true);

		// Сначала проверяем, не существует ли уже такой сервер
		if (await _configService.ServerExistsAsync(NameEntry.Text, serverIP, serverPort))
		{
			await ShowLoadingOverlayAsync(false);
			await DisplayAlert(Localizer.GetString("Common_Error"), Localizer.GetString("AddServerPage_ServerAlreadyExists"),
				Localizer.GetString("Common_Ok"));
			AddButton.IsEnabled = true;
			return;
		}

		var result = await _apiService.CheckAuthorizationAsync(testServer);
		await ShowLoadingOverlayAsync(false);

		if (result.IsSuccess)
		{
			await ClosePageAsync(testServer);
			return;
		}
		else if (result.ServerUnreachable)
		{
			// Unreachable servers can still be saved, marked unavailable, if the user confirms.
			bool addAnyway = await DisplayAlert(
				Localizer.GetString("AddServerPage_ServerUnavailable"),
				Localizer.GetString("AddServerPage_AddServerIfExistsQuestion"),
				Localizer.GetString("Common_Yes"),
				Localizer.GetString("Common_No"));

			if (addAnyway)
			{
				testServer.IsAvailable = false;
				await ClosePageAsync(testServer);
				return;
			}
		}
		else
		{
			await DisplayAlert(Localizer.GetString("Common_Error"), result.ErrorMessage, Localizer.GetString("Common_Ok"));
		}

		// Reached when the user declines adding an unreachable server or authorization fails.
		AddButton.IsEnabled = true;
	}

	private void OnShowPasswordClicked(object sender, EventArgs e)
	{
		_isPasswordVisible = !_isPasswordVisible;

		// Entry masking is the inverse of the visibility flag; the button text switches between
		// two icon characters.
		PasswordEntry.IsPassword = !_isPasswordVisible;
		ShowPasswordButton.Text = _isPasswordVisible ? "\uf070" : "\uf06e";
	}

	private async void OnCancelClicked(object sender, EventArgs e)
    {
        // Completes the caller's task with null.
        await ClosePageAsync(null);
	}
}
