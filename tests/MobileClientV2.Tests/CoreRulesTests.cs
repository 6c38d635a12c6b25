/*
 * Checks rules that need neither the VMS nor the phone: Localizer culture choice and fallback, how
 * ConfigurationService stores and bounds settings and finds duplicate servers, and how event type
 * names parse. The settings and server tests each start in a new folder, migrate the database and
 * use a fresh ConfigurationService. They then reread through another instance so the values are
 * known to come from storage. The language test sets Russian again in finally, so a failed
 * assertion cannot leave another culture in place for later tests.
 */
using MobileClientV2.Enums;
using MobileClientV2.Extensions;
using MobileClientV2.Models;
using MobileClientV2.Services;

namespace MobileClientV2.Tests;

// Rules the jobs rest on: interface languages, the stored settings and servers, event type names.
public class CoreRulesTests
{
    [Fact]
    public void LanguagesShowTheirOwnTextAndFallBack()
    {
        try
        {
            // Culture names are accepted in upper case.
            Localizer.SetCulture("EN");
            Assert.Equal("Settings", Localizer.GetString("SettingsViewModel_Title"));
            // An unknown culture falls back to English.
            Localizer.SetCulture("xx");
            Assert.Equal("en", Localizer.GetCultureInfo().Name);
            Localizer.SetCulture(LanguageTypeEnum.Turkish);
            Assert.Equal("Ayarlar", Localizer.GetString("SettingsViewModel_Title"));
            // None normalises to Russian.
            Assert.Equal(LanguageTypeEnum.Russian, Localizer.NormalizeLanguage(LanguageTypeEnum.None));
            // A missing key comes back as the key itself.
            Assert.Equal("No_Such_Key", Localizer.GetString("No_Such_Key"));
            Localizer.SetCulture(LanguageTypeEnum.Russian);
            Assert.Equal("Настройки", Localizer.GetString("SettingsViewModel_Title"));
            // The seek-step text takes the seconds as its format argument.
            Assert.Equal("30 с", string.Format(Localizer.GetString("SettingsViewModel_ArchiveSeekStepValue"), 30));
        }
        finally
        {
            Localizer.SetCulture(LanguageTypeEnum.Russian);
        }
    }

    [Fact]
    public async Task StoredSettingsAreCreatedOnceAndKeptInRange()
    {
        TestFileSystem.UseNewFolder();
        await new DatabaseMigrationService().MigrateAsync();
        var config = new ConfigurationService();

        var settings = await config.GetSettingsAsync(true);
        // All three values are outside what storage keeps: 5 seconds comes back as 10, 7 columns
        // as 3, and a blank source key as all.
        settings.ArchiveSeekStepSeconds = 5;
        settings.CamerasColumnCount = 7;
        settings.LastCamerasSourceKey = " ";
        await config.UpdateSettingsAsync(settings);
        var reread = await new ConfigurationService().GetSettingsAsync(true);

        // A new service reads the same row, so settings are created only once.
        Assert.Equal(settings.ID, reread.ID);
        Assert.Equal((10, 3, "all"), (reread.ArchiveSeekStepSeconds, reread.CamerasColumnCount, reread.LastCamerasSourceKey));
        // A column count of 0 is raised to 1, the source key is trimmed, and section 9 comes back
        // as 2.
        await config.UpdateCamerasColumnCountAsync(0);
        await config.UpdateCamerasSourceSelectionAsync(" server:1 ", 9);
        reread = await new ConfigurationService().GetSettingsAsync(true);
        Assert.Equal((1, "server:1", 2), (reread.CamerasColumnCount, reread.LastCamerasSourceKey, reread.LastCamerasSourceSection));
    }

    [Fact]
    public async Task DuplicateServerIsSameNameOrSameAddress()
    {
        TestFileSystem.UseNewFolder();
        await new DatabaseMigrationService().MigrateAsync();
        var config = new ConfigurationService();
        var server = new Server { Name = "Office", IP = "10.0.0.5", Port = 11012, Protocol = "http" };
        await config.AddServerAsync(server);

        // Names compare ignoring case, so office matches Office whatever the address.
        Assert.True(await config.ServerExistsAsync("office", "other", 1));
        // The same IP and port match under another name.
        Assert.True(await config.ServerExistsAsync("Other", "10.0.0.5", 11012));
        // Another port is not a duplicate.
        Assert.False(await config.ServerExistsAsync("Other", "10.0.0.5", 11013));
        // Passing the server's own ID leaves it out, so a server being edited does not match
        // itself.
        Assert.False(await config.ServerExistsAsync("Office", "10.0.0.5", 11012, server.ID));
    }

    [Fact]
    public void EventTypeNamesParseIgnoringCaseAndUnknownIsExternal()
    {
        // Parsing ignores case.
        Assert.Equal(CameraEventType.Motion, CameraEventTypeExtension.FromEventType("motion"));
        Assert.Equal(CameraEventType.LoudSound, CameraEventTypeExtension.FromEventType("LOUDSOUND"));
        // Any name that is not known becomes External.
        Assert.Equal(CameraEventType.External, CameraEventTypeExtension.FromEventType("NoSuchType"));
        // ToUserString gives the localized text for the type.
        Assert.Equal(Localizer.GetString("CameraEventTypeExtension_Motion"), CameraEventType.Motion.ToUserString());
    }
}
