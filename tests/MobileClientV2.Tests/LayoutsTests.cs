/*
 * Exercises the add and edit profile pages in process, using the ConfigurationService and
 * HttpApiService from TestApp, against the server from the RunningVms collection. Each test must
 * call StartAsync first: it adds Office and syncs its cameras, so the pages have camera groups to
 * list. SaveAsync acts as a user would, then waits for Save to be enabled again before results are
 * read back from the configuration.
 */
using MobileClientV2.Models;
using MobileClientV2.Services;
using MobileClientV2.ViewModels;
using MobileClientV2.Views;

namespace MobileClientV2.Tests;

// Profile rules through the profile pages, LayoutsViewModel and ConfigurationService, against the VMS stand-in.
[Collection(VmsCollection.Name)]
public class LayoutsTests(RunningVms vms)
{
    /// <summary>
    /// Set by StartAsync; null until it runs.
    /// </summary>
    private ConfigurationService _config = null!;
    private HttpApiService _api = null!;
    private Server _office = null!;

    private async Task StartAsync()
    {
        (_config, _api) = await TestApp.StartAsync();
        _office = vms.Server("Office");
        await _config.AddServerAsync(_office);
        await _config.SyncServerCamerasAsync(_office, await _api.GetCamerasAsync(_office), true);
    }

    // Types the name, ticks the cameras at these places of the list and taps Save, as a user does.
    private static async Task SaveAsync(AddProfilePage page, string name, params int[] cameras)
    {
        // Camera groups load asynchronously, so indexes are only valid once at least one group
        // exists.
        await TestApp.Until(() => page.CameraGroups.Count > 0);
        page.FindByName<Entry>("NameEntry").Text = name;
        // Groups are flattened, so an index counts across every group; with Office alone it is the
        // camera's place in its list.
        var items = page.CameraGroups.SelectMany(group => group).ToList();
        foreach (var index in cameras)
            items[index].ToggleCommand.Execute(null);
        var save = page.FindByName<Button>("SaveButton");
        save.SendClicked();
        // Save being enabled again marks the save as finished.
        await TestApp.Until(() => save.IsEnabled);
    }

    private async Task<List<string>> LinkedNamesAsync(Profile profile) =>
        (await _config.GetProfileCamerasAsync(profile.ID)).Select(camera => camera.Name).ToList();

    [Fact]
    public async Task ProfileNamesAreUniqueLeavingOutTheEditedProfile()
    {
        await StartAsync();
        var added = new AddProfilePage(_config);
        var result = added.ShowAsync();
        await SaveAsync(added, "Front", 0);
        var front = await result;
        // A saved profile gets a positive ID and is a local, not shared, profile.
        Assert.True(front is { ID: > 0, IsCommon: false, Name: "Front" });

        // A name differing only in case and spaces, and an empty name, both get the same
        // not-unique message.
        foreach (var name in new[] { " front ", "" })
        {
            var refused = new AddProfilePage(_config);
            await SaveAsync(refused, name, 1);
            Assert.True(refused.FindByName<Label>("NameErrorLabel").IsVisible);
            Assert.Equal(Localizer.GetString("AddProfilePage_NotUniqueLayout"), refused.FindByName<Label>("NameErrorLabel").Text);
        }
        // Neither refused save added a profile.
        Assert.Single(await _config.GetProfilesAsync());

        var back = new AddProfilePage(_config);
        await SaveAsync(back, "Back", 1);
        var renamed = new EditProfilePage(_config, (await _config.GetProfilesAsync()).Single(p => p.Name == "Back"));
        await SaveAsync(renamed, "FRONT");
        // Renaming Back to FRONT clashes with Front.
        Assert.True(renamed.FindByName<Label>("NameErrorLabel").IsVisible);
        // Front may take FRONT because its own name is left out of the check.
        await SaveAsync(new EditProfilePage(_config, front!), "FRONT");
        Assert.Equal(["Back", "FRONT"], (await _config.GetProfilesAsync()).Select(p => p.Name));
    }

    [Fact]
    public async Task CameraLinksAreSavedInListOrderAndCleanedUp()
    {
        await StartAsync();
        var page = new AddProfilePage(_config);
        var result = page.ShowAsync();
        // Ticked as 3, 0, 1 but stored in list order: Entrance (0), Parking (1), Backyard (3).
        await SaveAsync(page, "Yard", 3, 0, 1);
        var yard = (await result)!;
        Assert.Equal(["Entrance", "Parking", "Backyard"], await LinkedNamesAsync(yard));

        // Editing starts from the linked cameras: Parking off, Warehouse on.
        var edit = new EditProfilePage(_config, yard);
        await TestApp.Until(() => edit.CameraGroups.Count > 0);
        // Of Entrance, Parking, Warehouse and Backyard, only Warehouse starts unticked.
        Assert.Equal([true, true, false, true], edit.CameraGroups[0].Select(item => item.IsSelected));
        // Toggling 1 and 2 turns Parking off and Warehouse on.
        await SaveAsync(edit, "Yard", 1, 2);
        Assert.Equal(["Entrance", "Warehouse", "Backyard"], await LinkedNamesAsync(yard));

        // A camera the server no longer has loses its links; a deleted profile takes its links along.
        var cameras = await _api.GetCamerasAsync(_office);
        // Syncing without Warehouse removes its link from the profile.
        await _config.SyncServerCamerasAsync(_office, cameras.Where(camera => camera.Name != "Warehouse").ToList(), true);
        Assert.Equal(["Entrance", "Backyard"], await LinkedNamesAsync(yard));
        await _config.DeleteProfileAsync(yard);
        // After the delete, no profile has any camera counts left.
        Assert.Empty(await _config.GetProfileCameraCountsAsync());
    }

    [Fact]
    public async Task LayoutsListShowsAddedAndEditedProfilesAndSkipsSharedCopiesOfAServer()
    {
        await StartAsync();
        var settings = await _config.GetSettingsAsync();
        // The setting must be saved before the view model loads, or shared profiles are not
        // fetched.
        settings.IsSharedViewProfilesNeedToLoad = true;
        await _config.UpdateSettingsAsync(settings);
        var vm = TestApp.WithServices(_config, _api, () => new LayoutsViewModel(new StatusBarService(), _config));
        await vm.LoadProfilesCommand.ExecuteAsync(null);

        // The stand-in's views: Outdoor (3 cameras), Indoor (1) and Office, which holds exactly the
        // cameras of the server named Office.
        await TestApp.Until(() => vm.Profiles.Count(profile => profile.IsCommon) == 2);
        Assert.Equal(["Indoor", "Outdoor"], vm.Profiles.Select(profile => profile.Name));

        await SaveAsync(new AddProfilePage(_config), "Gate", 0, 1);
        await TestApp.Until(() => vm.Profiles.Count == 3);
        // The new local profile comes first, ahead of the two shared ones, with two cameras.
        Assert.Equal(("Gate", 2, false), (vm.Profiles[0].Name, vm.Profiles[0].CameraCount, vm.Profiles[0].IsCommon));

        // Ticking one more camera in the edit raises the count to 3 without adding a fourth
        // profile.
        await SaveAsync(new EditProfilePage(_config, vm.Profiles[0]), "Gate 2", 2);
        await TestApp.Until(() => vm.Profiles[0].Name == "Gate 2");
        Assert.Equal((3, 3), (vm.Profiles[0].CameraCount, vm.Profiles.Count));
    }
}
