/*
 * Runs the Layouts page on a Phone started through OnPhone, and checks it through a text rendering
 * of the screen. Each step sends a command such as tap, type, toggle or answer, then reads back a
 * screen string. The RunningVms collection supplies the server port. Every test starts its own
 * phone and stops it in finally, so a failed assertion does not leave it running. Expected texts
 * come from Localizer rather than literals.
 */
using MobileClientV2.Device;

namespace MobileClientV2.Tests;

// The Layouts page's jobs on the device stand-in, against the VMS stand-in.
[Collection(VmsCollection.Name)]
public class LayoutsJobTests(RunningVms vms)
{
    /// <summary>
    /// Localized label that precedes each profile's camera count on the list.
    /// </summary>
    private static readonly string Count = Localizer.GetString("Profile_CamerasCount");

    // A phone with the server Office added and the Layouts page open.
    private Phone Start()
    {
        // The out value from Start is discarded; only the phone is needed.
        var phone = OnPhone.Start(out _, ("Office", vms.Port));
        phone.Run(OnPhone.Menu("LayoutsViewModel_Title"));
        return phone;
    }

    // Adds a profile through the "+" button, ticking the cameras named; gives the screen once the list shows it or
    // the form its name error.
    private static string AddProfile(Phone phone, string name, params string[] cameras)
    {
        // The form counts as open once its camera checkboxes show on the screen.
        OnPhone.Until(phone, "tap AddProfileButton", s => s.Contains("checkbox"));
        phone.Run("type NameEntry " + name);
        foreach (var camera in cameras)
            phone.Run("tap " + camera);
        // Until stops on either outcome: a modal screen showing NameErrorLabel, or the list
        // showing the quoted name.
        return OnPhone.Until(phone, "tap SaveButton", s => s.Contains(s.StartsWith("modal") ? "NameErrorLabel" : $"\"{name}\""));
    }

    [Fact]
    public void SharedProfilesAreListedWithTheirCountsWhenTheSettingIsOn()
    {
        var phone = Start();
        try
        {
            // With the setting still off, the list starts empty.
            Assert.Contains(Localizer.GetString("LayoutsViewModel_NoProfilesLabel"), phone.Run("screen"));
            OnPhone.Settings(phone);
            phone.Run("toggle SharedProfilesSwitch");
            var shared = Localizer.GetString("Profile_CommonProfile");
            // Office, a view that copies the server's cameras, is left out.
            var screen = OnPhone.Until(phone, OnPhone.Menu("LayoutsViewModel_Title"), s => s.Contains("Outdoor"));
            Assert.Contains($"item 1: \"\\uF0C0\" \"Indoor\" \"{shared} {Count}: 1\"", screen);
            Assert.Contains($"item 2: \"\\uF0C0\" \"Outdoor\" \"{shared} {Count}: 3\"", screen);
            Assert.DoesNotContain("item 3", screen);
        }
        finally
        {
            phone.Stop();
        }
    }

    [Fact]
    public void OpenedProfileShowsItsCameras()
    {
        var phone = Start();
        try
        {
            AddProfile(phone, "Yard", "Warehouse", "Backyard");
            // Waits until a frame for Warehouse is drawn.
            var screen = OnPhone.Until(phone, "tap Yard", s => OnPhone.Frames(s, "Warehouse") > 0);
            Assert.StartsWith("< [Yard]", screen);
            // Tiles follow the order the cameras were ticked.
            Assert.Equal(["Warehouse", "Backyard"], OnPhone.Tiles(screen));
        }
        finally
        {
            phone.Stop();
        }
    }

    [Fact]
    public void AddedProfileIsListedWithItsCountAndATakenNameIsRefused()
    {
        var phone = Start();
        try
        {
            var form = OnPhone.Until(phone, "tap AddProfileButton", s => s.Contains("checkbox"));
            // The form lists the server name first, then its cameras unticked.
            Assert.Contains("item 1: \"Office\"\n    item 2: checkbox [ ] \"Entrance\"", form);
            phone.Run("tap CancelButton");
            Assert.Contains($"item 1: \"Gate\" \"{Count}: 2\"", AddProfile(phone, "Gate", "Entrance", "Parking"));

            // Lowercase with outer spaces still clashes with Gate, so the name check ignores case
            // and surrounding spaces.
            var refused = AddProfile(phone, " gate ", "Warehouse");
            Assert.StartsWith("modal", refused);
            Assert.Contains($"label NameErrorLabel \"{Localizer.GetString("AddProfilePage_NotUniqueLayout")}\"", refused);
            // Cancelling the refused form adds no second item.
            Assert.DoesNotContain("item 2", phone.Run("tap CancelButton"));
        }
        finally
        {
            phone.Stop();
        }
    }

    [Fact]
    public void EditedProfileStartsFromItsCamerasAndIsSaved()
    {
        var phone = Start();
        try
        {
            AddProfile(phone, "Gate", "Parking");
            // The edit form opens with the profile's own camera ticked.
            var form = OnPhone.Until(phone, "tap \\uF044", s => s.Contains("checkbox [x]"));
            Assert.Contains("entry NameEntry", form);
            Assert.Contains("checkbox [ ] \"Entrance\"", form);
            Assert.Contains("checkbox [x] \"Parking\"", form);
            phone.Run("type NameEntry Gate 2");
            phone.Run("tap Entrance");
            // Renaming and ticking Entrance saves the new name with a count of 2.
            OnPhone.Until(phone, "tap SaveButton", s => s.Contains($"item 1: \"Gate 2\" \"{Count}: 2\""));
        }
        finally
        {
            phone.Stop();
        }
    }

    [Fact]
    public void DeletedProfileGoesOnlyOnceConfirmed()
    {
        var phone = Start();
        try
        {
            AddProfile(phone, "Gate", "Parking");
            var dialog = $"dialog \"{Localizer.GetString("LayoutsViewModel_DeleteProfileCaption")}\" \"{Localizer.GetString("LayoutsViewModel_DeleteProfileText")} \"Gate\"?\"";
            Assert.Contains(dialog, phone.Run("tap \\uF2ED"));
            // Cancelling the dialog keeps Gate listed; only the Delete answer removes it.
            Assert.Contains("\"Gate\"", phone.Run("answer " + Localizer.GetString("Common_Cancel")));
            phone.Run("tap \\uF2ED");
            Assert.Contains(Localizer.GetString("LayoutsViewModel_NoProfilesLabel"), phone.Run("answer " + Localizer.GetString("Common_Delete")));
        }
        finally
        {
            phone.Stop();
        }
    }
}
