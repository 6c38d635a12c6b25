/*
 * Drives the app on a TV-mode Phone with D-pad keys only and checks focus as it appears in the
 * screen text. OnTv starts a fresh Phone with tv: true for each test and stops it afterwards.
 * AddServer uses the app's own Servers page to register the shared running VMS under a name and
 * host, so the test has data to move through. Focused picks out the single focused line, so most
 * asserts check where focus went after a key. Tests that pick a language restore the static
 * Localizer culture themselves.
 */
using MobileClientV2.Device;
using MobileClientV2.Views;

namespace MobileClientV2.Tests;

// Android TV jobs through the app's own D-pad code on the device stand-in started with --tv: the flyout, the
// Servers and Layouts cards, the language picker and Back.
[Collection(VmsCollection.Name)]
public class TvJobTests(RunningVms vms)
{
    /// <summary>
    /// Single throws unless exactly one line is marked focused, so every call also checks there is
    /// one focus and only one.
    /// </summary>
    private static string Focused(string screen) => screen.Split('\n').Single(l => l.Contains("(focused)"));

    private static string T(string key) => Localizer.GetString(key);

    /// <summary>
    /// Runs the commands in order and discards the screens. Only the final state matters to
    /// callers.
    /// </summary>
    private static void Run(Phone phone, params string[] lines)
    {
        foreach (var line in lines)
            phone.Run(line);
    }

    // Through the app's Servers page; the page closes once the server answered.
    private void AddServer(Phone phone, string name, string host)
    {
        Run(phone, "menu " + T("ServersViewModel_Title"), "tap AddServerButton", "type NameEntry " + name,
            $"type IPEntry {host}:{vms.Port}", "type UsernameEntry admin", "type PasswordEntry admin123", "tap AddButton");
        // This waits up to 50 rounds of 100, about 5 seconds, for the page to close. It fails
        // nothing itself: if the server never answers, the caller's later asserts fail instead.
        for (var i = 0; i < 50 && phone.CurrentPage is AddServerPage; i++)
            phone.Run("wait 100");
    }

    private static void OnTv(Action<Phone> job)
    {
        var phone = Phone.Start(Directory.CreateTempSubdirectory().FullName, tv: true);
        try
        {
            job(phone);
        }
        finally
        {
            phone.Stop();
        }
    }

    [Fact]
    public void FlyoutWithoutEventsAndUserActionsIsWalkedWithTheDpad() => OnTv(phone =>
    {
        // A fresh TV start puts focus on the page's PageFocusRoot rather than on any control.
        Assert.Contains("(focused) PageFocusRoot", phone.Run("screen"));
        // DpadUp moves focus from the page root to the header, whose line then begins "= (focused)
        // [".
        Assert.StartsWith("= (focused) [", phone.Run("key DpadUp"));
        var flyout = phone.Run("key DpadCenter");
        Assert.DoesNotContain(T("EventsViewModel_Title"), flyout);
        Assert.DoesNotContain(T("UserActionsViewModel_Title"), flyout);
        // The flyout opens with the current page's entry, Servers, focused.
        Assert.EndsWith($"\"{T("ServersViewModel_Title")}\"", Focused(flyout));
        // One DpadDown goes straight from Servers to Settings in the TV flyout.
        Assert.EndsWith($"\"{T("SettingsViewModel_Title")}\"", Focused(phone.Run("key DpadDown")));
        // Choosing an entry closes the flyout and puts focus back on the new page's root.
        Assert.Contains("(focused) PageFocusRoot", phone.Run("key DpadCenter"));
        Assert.IsType<SettingsPage>(phone.CurrentPage);
    });

    [Fact]
    public void ServersDpadMovesBetweenCardsAndToEditAndDelete() => OnTv(phone =>
    {
        AddServer(phone, "Office", "127.0.0.1");
        AddServer(phone, "Lobby", "localhost");
        // Lobby, the second server added, is item 1 and Office is item 2.
        Assert.Contains("item 1 (focused): \"Lobby\"", phone.Run("key DpadDown"));
        Assert.Contains("item 2 (focused): \"Office\"", phone.Run("key DpadDown"));
        Assert.Contains("item 1 (focused): \"Lobby\"", phone.Run("key DpadUp"));
        Assert.EndsWith("[Edit] (focused) [Delete]", Focused(phone.Run("key DpadRight")));
        Assert.EndsWith("[Delete] (focused)", Focused(phone.Run("key DpadRight")));
        // A third DpadRight leaves focus on Delete, so focus does not wrap past the card's last
        // button.
        Assert.EndsWith("[Delete] (focused)", Focused(phone.Run("key DpadRight")));
        // Delete first asks for confirmation naming the server. Answering No leaves the server in
        // place for the next steps.
        Assert.Contains("Lobby?\" [", phone.Run("key DpadCenter"));
        phone.Run("answer " + T("Common_No"));
        Assert.EndsWith("[Edit] (focused) [Delete]", Focused(phone.Run("key DpadLeft")));
        var edit = phone.Run("key DpadCenter");
        // The edit page opens as a modal filled with the chosen server's data.
        Assert.StartsWith("modal [", edit);
        Assert.Contains("\"Lobby\"", edit);
    });

    [Fact]
    public void LayoutsDpadEditsAndOpensAProfile() => OnTv(phone =>
    {
        AddServer(phone, "Office", "127.0.0.1");
        // The profile is made through the phone-style commands with camera Entrance toggled on.
        // Only the later steps use the D-pad.
        Run(phone, "menu " + T("LayoutsViewModel_Title"), "tap AddProfileButton", "type NameEntry Front", "toggle Entrance", "tap SaveButton");
        Assert.Contains("item 1 (focused): \"Front\"", phone.Run("key DpadDown"));
        // DpadRight from the card focuses its icon button, which opens the edit modal.
        Assert.Contains("(focused) [\\uF2ED]", phone.Run("key DpadRight"));
        Assert.StartsWith($"modal [{T("AddProfilePage_EditProfileLabel")}]", phone.Run("key DpadCenter"));
        // The entry and button are found by their localized labels. The DpadDown that follows
        // moves focus back to the renamed card.
        Run(phone, "type " + T("AddProfilePage_NameEntry") + " Gate", "tap " + T("Common_Save"), "key DpadDown");
        // Opening the card pushes the profile's page, titled with its new name, and its first item
        // shows graphics.
        Assert.StartsWith("< [Gate]", phone.Run("key DpadCenter"));
        Assert.Contains("item 1: graphics", phone.Run("screen"));
    });

    [Fact]
    public void SettingsLanguageIsChosenInThePickerWithTheDpad()
    {
        var culture = Localizer.GetCultureInfo().Name;
        try
        {
            OnTv(phone =>
            {
                Run(phone, "menu " + T("SettingsViewModel_Title"), "key DpadDown");
                Assert.Contains("(focused) ItemsList", phone.Run("key DpadCenter"));
                Run(phone, "key DpadDown", "key DpadDown");
                // Item 4 is already marked selected when focus reaches it, before it is chosen.
                Assert.Contains("item 4 (selected): \"Türkçe\"", phone.Run("key DpadDown"));
                // Choosing closes the list and returns focus to the picker card. The page title is
                // then in Turkish.
                Assert.Contains("(focused) LanguagePickerCard", phone.Run("key DpadCenter"));
                Assert.StartsWith("= [Ayarlar]", phone.Run("screen"));
            });
        }
        finally
        {
            // Picking Türkçe changed the static Localizer culture. Restoring it keeps later tests
            // in their own language.
            Localizer.SetCulture(culture);
        }
    }

    // Back first reaches the picker's own key handling, which closes it; where the flyout's or a page's key handler
    // holds the focus, Back goes on to the app: it leaves Settings, closes the flyout and leaves the server's cameras.
    [Fact]
    public void BackClosesThePickerAndTheFlyoutAndLeavesFocusedPages() => OnTv(phone =>
    {
        AddServer(phone, "Office", "127.0.0.1");
        Run(phone, "menu " + T("SettingsViewModel_Title"), "key DpadDown", "key DpadCenter", "key DpadDown");
        // This reads the culture while the list is open, to show that Back picks nothing.
        var culture = Localizer.GetCultureInfo().Name;
        var closed = phone.Run("key Back");
        Assert.DoesNotContain("ItemsList", closed);
        Assert.Contains("(focused) LanguagePickerCard", closed);
        Assert.Equal(culture, Localizer.GetCultureInfo().Name);
        // With focus on a page rather than the picker, Back leaves the app from the root Settings
        // page.
        Assert.StartsWith("(app in background)", phone.Run("key Back"));
        Run(phone, "resume", "menu " + T("ServersViewModel_Title"), "key DpadUp");
        Assert.StartsWith("flyout:", phone.Run("key DpadCenter"));
        Assert.DoesNotContain("flyout:", phone.Run("key Back"));
        Run(phone, "wait 200", "key DpadDown");
        // DpadDown focuses the server card, and Center pushes that server's Cameras page.
        Assert.StartsWith("< [", phone.Run("key DpadCenter"));
        Assert.IsType<CamerasPage>(phone.CurrentPage);
        // Back from the pushed Cameras page returns to the root Servers page.
        Assert.StartsWith($"= [{T("ServersViewModel_Title")}]", phone.Run("key Back"));
    });
}
