/*
 * A modal form for editing a saved server's name, address, login, password and protocol, which
 * hands the edited copy back to whoever awaits ShowAsync. The constructor fills the fields from
 * the given server, and the combined "IP:Port" text is split again by ParseIP and ParsePort on
 * save. Saving validates the fields, strips whitespace from the password, rejects duplicates and
 * then checks authorization through the API service. Every way out, whether save, cancel or
 * hardware back, goes through ClosePageAsync, which completes the awaited task and then pops the
 * page.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using MobileClientV2.Models;
using MobileClientV2.Services;

namespace MobileClientV2.Views;

public partial class EditServerPage : ContentPage
{
    /// <summary>
    /// Used only for the duplicate check; saving is left to the caller that receives the result.
    /// </summary>
    private readonly ConfigurationService _configService;
    private readonly HttpApiService _apiService;
    /// <summary>
    /// The server being edited is never changed; its ID is copied onto the new Server built on
    /// save, so the duplicate check can exclude this entry.
    /// </summary>
    private readonly Server _server;
    /// <summary>
    /// Created lazily by ShowAsync and cleared by ClosePageAsync, so each completion source is
    /// completed at most once.
    /// </summary>
    private TaskCompletionSource<Server?>? _taskCompletionSource;
    private bool _isPasswordVisible = false;
    /// <summary>
    /// Stops a second close, for example back pressed during a Cancel, from completing or popping
    /// twice.
    /// </summary>
    private bool _isClosing;
    /// <summary>
    /// Set while OnPasswordTextChanged writes the entry itself, so the TextChanged that this write
    /// raises is ignored.
    /// </summary>
    private bool _isUpdatingPasswordText;
    /// <summary>
    /// Holds only "http" or "https", because SelectProtocol normalizes every value it is given.
    /// </summary>
    private string _protocol = "http";

    public EditServerPage(ConfigurationService configService, HttpApiService apiService, Server server)
    {
        InitializeComponent();

        Title = Localizer.GetString("EditServerPage_Title");
        EditServerLabel.Text = Localizer.GetString("EditServerPage_EditServerLabel");
        ConnectionParametersLabel.Text = Localizer.GetString("EditServerPage_ConnectionParameters");
        ServerNameLabel.Text = Localizer.GetString("EditServerPage_ServerNameLabel");
        NameEntry.Placeholder = Localizer.GetString("EditServerPage_NameEntry");
        AddressLabel.Text = Localizer.GetString("EditServerPage_AddressLabel");
        ProtocolLabel.Text = Localizer.GetString("EditServerPage_ProtocolLabel");
        IPEntry.Placeholder = Localizer.GetString("EditServerPage_IPEntry");
        LoginLabel.Text = Localizer.GetString("EditServerPage_LoginLabel");
        UsernameEntry.Placeholder = Localizer.GetString("EditServerPage_UsernameEntry");
        PasswordLabel.Text = Localizer.GetString("EditServerPage_PasswordLabel");
        PasswordEntry.Placeholder = Localizer.GetString("EditServerPage_PasswordEntry");
        SaveButton.Text = Localizer.GetString("Common_Save");
        CancelButton.Text = Localizer.GetString("Common_Cancel");
        IPEntry.Keyboard = Keyboard.Url;
        IPEntry.IsTextPredictionEnabled = false;
        IPEntry.IsSpellCheckEnabled = false;
        NameEntry.Keyboard = Keyboard.Default;
        NameEntry.IsTextPredictionEnabled = false;
        NameEntry.IsSpellCheckEnabled = false;

        this._configService = configService;
        this._apiService = apiService;
        this._server = server;

        NameEntry.Text = _server.Name;
        IPEntry.Text = $"{_server.IP}:{_server.Port}";
        UsernameEntry.Text = _server.Username;
        PasswordEntry.Text = _server.Password;
        // A blank stored protocol falls back to http.
        SelectProtocol(string.IsNullOrWhiteSpace(_server.Protocol) ? "http" : _server.Protocol);
    }

    public Task<Server?> ShowAsync()
    {
        // Continuations run asynchronously, so the awaiting caller does not run inline inside
        // ClosePageAsync before the page is popped. Calling this more than once returns the same
        // task.
        _taskCompletionSource ??= new TaskCompletionSource<Server?>(TaskCreationOptions.RunContinuationsAsynchronously);
        return _taskCompletionSource.Task;
    }

    protected override bool OnBackButtonPressed()
    {
        // Returning true consumes the platform back action; the page closes through ClosePageAsync
        // with a null result, which reads as cancelled.
        _ = ClosePageAsync(null);
        return true;
    }

    private async Task ClosePageAsync(Server? result)
    {
        if (_isClosing)
            return;

        _isClosing = true;
        // The source is taken and cleared before it is completed. If ShowAsync was never called,
        // the result is dropped.
        var completionSource = _taskCompletionSource;
        _taskCompletionSource = null;
        completionSource?.TrySetResult(result);

        try
        {
            var modalStack = Navigation.ModalStack;
            // The page is popped only when it is the top modal page, so a close after another page
            // was pushed does not pop that page.
            if (modalStack.Count > 0 && ReferenceEquals(modalStack[^1], this))
            {
                await Navigation.PopModalAsync();
            }
        }
        finally
        {
            _isClosing = false;
        }
    }

    /// <summary>
    /// Every field is checked so that each empty one shows its icon at once; the password may be
    /// empty.
    /// </summary>
    private bool IsEntriesValidated()
    {
        bool isError = false;

        if (string.IsNullOrWhiteSpace(NameEntry.Text))
        {
            NameErrorIcon.IsVisible = true;
            isError = true;
        }
        else
        {
            NameErrorIcon.IsVisible = false;
        }

        if (string.IsNullOrWhiteSpace(IPEntry.Text))
        {
            IPErrrorIcon.IsVisible = true;
            isError = true;
        }
        else
        {
            IPErrrorIcon.IsVisible = false;
        }

        if (string.IsNullOrWhiteSpace(UsernameEntry.Text))
        {
            UsernameErrorIcon.IsVisible = true;
            isError = true;
        }
        else
        {
            UsernameErrorIcon.IsVisible = false;
        }

        if (isError)
            return false;



        return true;
    }

    /// <summary>
    /// "host:8080" gives 8080. "host", a non-numeric port, or text with more than one colon such as
    /// "a:b:c" gives 11012.
    /// </summary>
    private int ParsePort(string? ipText)
    {
        if (string.IsNullOrWhiteSpace(ipText))
            return 11012; // Domyślny port

        string[] parts = ipText.Split(':');

        // Jeśli jest dwuczłonowy ("IP:PORT")
        if (parts.Length == 2 && int.TryParse(parts[1], out int port))
            return port;

        return 11012; // Domyślny port
    }

    /// <summary>
    /// Returns everything before the first colon, so "a:b:c" gives "a" and text with no colon is
    /// returned unchanged.
    /// </summary>
    private string ParseIP(string? ipText)
    {
        if (string.IsNullOrWhiteSpace(ipText))
            return string.Empty; // Pusty IP

        string[] parts = ipText.Split(':');

        // Jeśli jest przynajmniej jednoczłonowy 
        return parts[0];
    }

    private static bool ContainsWhitespace(string value)
    {
        foreach (char character in value)
        {
            if (char.IsWhiteSpace(character))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Worked example: "ab c d" with the cursor at 4 removes the spaces at indexes 2 and 4. Only
    /// index 2 lies before the cursor, so removedBeforeCursor is 1 and the result is "abcd". The
    /// caller can then put the cursor at 3, still after "c".
    /// </summary>
    private static string RemoveWhitespace(string value, int cursorPosition, out int removedBeforeCursor)
    {
        removedBeforeCursor = 0;

        if (string.IsNullOrEmpty(value))
            return string.Empty;

        cursorPosition = Math.Clamp(cursorPosition, 0, value.Length);
        var characters = new char[value.Length];
        var index = 0;

        for (var i = 0; i < value.Length; i++)
        {
            var character = value[i];
            if (char.IsWhiteSpace(character))
            {
                if (i < cursorPosition)
                    removedBeforeCursor++;

                continue;
            }

            characters[index++] = character;
        }

        return new string(characters, 0, index);
    }

    /// <summary>
    /// A null value reaches the empty check in the overload above and comes back as an empty
    /// string. The cursor is placed at the end, and its count is discarded.
    /// </summary>
    private static string RemoveWhitespace(string? value)
        => RemoveWhitespace(value!, value?.Length ?? 0, out _);

    private void OnPasswordTextChanged(object sender, TextChangedEventArgs e)
    {
        if (_isUpdatingPasswordText || sender is not Entry entry)
            return;

        var newValue = e.NewTextValue ?? string.Empty;
        if (!ContainsWhitespace(newValue))
            return;

        // A negative cursor position is treated as 0.
        var cursorPosition = Math.Max(entry.CursorPosition, 0);
        var cleanValue = RemoveWhitespace(newValue, cursorPosition, out var removedBeforeCursor);

        try
        {
            _isUpdatingPasswordText = true;
            entry.Text = cleanValue;
            // The cursor moves back by the number of characters removed before it, so typing or
            // pasting spaces leaves it where the user expects.
            entry.CursorPosition = Math.Clamp(cursorPosition - removedBeforeCursor, 0, cleanValue.Length);
            entry.SelectionLength = 0;
        }
        finally
        {
            _isUpdatingPasswordText = false;
        }
    }

    /// <summary>
    /// Only hides the error icons; validation itself runs again on save.
    /// </summary>
    private void OnEntryTextChanged(object sender, TextChangedEventArgs e)
    {
        // Tylko wyzerowywanie błędu
        if (sender == NameEntry) NameErrorIcon.IsVisible = false;
        if (sender == IPEntry) IPErrrorIcon.IsVisible = false;
        if (sender == UsernameEntry) UsernameErrorIcon.IsVisible = false;
    }

    private async Task ShowLoadingOverlayAsync(bool show)
    {
        if (show)
        {
            // Unfocusing dismisses the keyboard before the form becomes input-transparent.
            NameEntry.Unfocus();
            IPEntry.Unfocus();
            UsernameEntry.Unfocus();
            PasswordEntry.Unfocus();

            MainContent.InputTransparent = true;
            CancelButton.IsEnabled = false;
            SaveButton.IsEnabled = false;

            // Opacity is reset before the overlay becomes visible, so the fade always starts from
            // fully transparent.
            LoadingOverlay.Opacity = 0;
            LoadingOverlay.IsVisible = true;
            LoadingOverlay.InputTransparent = false;
            await LoadingOverlay.FadeTo(1, 250, Easing.CubicIn);
        }
        else
        {
            // The form's input and buttons are restored only after the fade-out finishes.
            await LoadingOverlay.FadeTo(0, 250, Easing.CubicOut);
            LoadingOverlay.IsVisible = false;
            LoadingOverlay.InputTransparent = true;
            MainContent.InputTransparent = false;
            CancelButton.IsEnabled = true;
            SaveButton.IsEnabled = true;
        }
    }

    private async void OnSaveClicked(object sender, EventArgs e)
    {
        if (!IsEntriesValidated())
            return;

        // The password is cleaned again here because the TextChanged handler may miss text that
        // was set without raising it; the entry is rewritten only when something was removed.
        string cleanPassword = RemoveWhitespace(PasswordEntry.Text);
        if (!string.Equals(PasswordEntry.Text, cleanPassword, StringComparison.Ordinal))
        {
            PasswordEntry.Text = cleanPassword;
        }

        string serverIP = ParseIP(IPEntry.Text);
        int serverPort = ParsePort(IPEntry.Text);

        Server server = new()
        {
            ID = _server.ID,
            Name = NameEntry.Text,
            IP = serverIP,
            Username = UsernameEntry.Text,
            Password = PasswordEntry.Text,
            Protocol = _protocol,
            Port = serverPort,
            IsAvailable = true
        };

        SaveButton.IsEnabled = false;
        await ShowLoadingOverlayAsync(true);

        // The server's own ID is passed, so matching itself does not count as a duplicate.
        if (await _configService.ServerExistsAsync(NameEntry.Text, serverIP, serverPort, server.ID))
        {
            await ShowLoadingOverlayAsync(false);
            await DisplayAlert(Localizer.GetString("Common_Error"), Localizer.GetString("EditServerPage_ServerAlreadyExists"), Localizer.GetString("Common_Ok"));
            SaveButton.IsEnabled = true;
            return;
        }

        var result = await _apiService.CheckAuthorizationAsync(server);
        await ShowLoadingOverlayAsync(false);

        // On success the page closes with the new server; every failure path below re-enables Save
        // and leaves the page open.
        if (result.IsSuccess)
        {
            await ClosePageAsync(server);
            return;
        }

        // When the server cannot be reached, the user may still keep the edit; it is then returned
        // marked unavailable. Other failures show the service's error message instead.
        if (result.ServerUnreachable)
        {
            bool addAnyway = await DisplayAlert(
                Localizer.GetString("EditServerPage_ServerUnavailable"),
                Localizer.GetString("EditServerPage_EditServerIfExistsQuestion"),
                Localizer.GetString("Common_Yes"),
                Localizer.GetString("Common_No"));

            if (addAnyway)
            {
                server.IsAvailable = false;
                await ClosePageAsync(server);
                return;
            }
        }
        else
        {
            await DisplayAlert(Localizer.GetString("Common_Error"), result.ErrorMessage, Localizer.GetString("Common_Ok"));
        }

        SaveButton.IsEnabled = true;
    }

    private void OnShowPasswordClicked(object sender, EventArgs e)
    {
        _isPasswordVisible = !_isPasswordVisible;
        PasswordEntry.IsPassword = !_isPasswordVisible;
        // The button glyph switches to match whether the password is shown or hidden.
        ShowPasswordButton.Text = _isPasswordVisible ? "\uF070" : "\uF06E";
    }

    private async void OnCancelClicked(object sender, EventArgs e)
    {
        await ClosePageAsync(null);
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
        // Any value other than "https", in any letter case, becomes "http".
        _protocol = string.Equals(protocol, "https", StringComparison.OrdinalIgnoreCase) ? "https" : "http";
        var isHttps = _protocol == "https";

        // The chosen button takes the themed background and primary font color, and the other
        // takes a transparent background and the secondary font color. These resource keys must
        // exist in the application resources, or the cast or lookup fails.
        HttpButton.BackgroundColor = isHttps ? Colors.Transparent : (Color)Application.Current!.Resources["FlyoutItemBackground"];
        HttpButton.TextColor = isHttps ? (Color)Application.Current!.Resources["FontSecondary"] : (Color)Application.Current!.Resources["FontPrimary"];
        HttpsButton.BackgroundColor = isHttps ? (Color)Application.Current!.Resources["FlyoutItemBackground"] : Colors.Transparent;
        HttpsButton.TextColor = isHttps ? (Color)Application.Current!.Resources["FontPrimary"] : (Color)Application.Current!.Resources["FontSecondary"];
    }
}
