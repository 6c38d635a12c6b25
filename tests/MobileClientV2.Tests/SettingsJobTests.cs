using System.Globalization;
using System.Reflection;
using System.Resources;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using MobileClientV2.Device;
using MobileClientV2.Enums;
using MobileClientV2.Models;
using MobileClientV2.Platforms.Android;
using MobileClientV2.Services;
using MobileClientV2.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Storage;
using SQLite;

namespace MobileClientV2.Tests;

// Settings and About on the device stand-in: the interface language, the settings each reader uses, the links and
// the client ID; and the rules of languages and archive seek steps.
[Collection(VmsCollection.Name)]
public class SettingsJobTests(RunningVms vms)
{
    /// <summary>
    /// Reads the app's resources directly, so the text for any culture can be looked up whatever
    /// culture the Localizer has set.
    /// </summary>
    private static readonly ResourceManager Resources = new("MobileClientV2.Localization.AppResources", typeof(Localizer).Assembly);

    internal static string T(string key) => Localizer.GetString(key);

    /// <summary>
    /// The label for a seek step: the format resource in the Localizer's current culture, filled
    /// with the seconds.
    /// </summary>
    private static string Step(int seconds) => string.Format(T("SettingsViewModel_ArchiveSeekStepValue"), seconds);

    // The Settings row in the database of a phone's data folder (or of an app data folder).
    internal static Settings StoredSettings(string data)
    {
        // Searches the whole tree, because the phone keeps the database under files while an app
        // data folder holds it directly. Single fails unless there is exactly one database and one
        // row.
        using var db = new SQLiteConnection(Directory.GetFiles(data, "Configuration.db", SearchOption.AllDirectories).Single());
        return db.Table<Settings>().Single();
    }

    [Fact]
    public void LanguagePickedRelabelsEveryTextAtOnceAndIsKeptAfterRestart()
    {
        // The Localizer culture is process-wide, so it is saved here and restored in finally.
        var before = Localizer.GetCultureInfo().Name;
        var data = Directory.CreateTempSubdirectory().FullName;
        var phone = Phone.Start(data);
        try
        {
            phone.Run("menu " + T("SettingsViewModel_Title"));
            Assert.Contains("\"Türkçe\"", phone.Run("tap LanguagePickerCard"));
            phone.Run("tap Español");
            // The menu output is appended so the flyout's titles are searched together with the
            // settings page.
            var screen = phone.Run("tap OkButton") + phone.Run("menu");
            string Es(string key) => Resources.GetString(key, new CultureInfo("es"))!;
            // Every SettingsViewModel_ key in the neutral resources except these three, plus the
            // flyout titles. Each must show in quotes in its Spanish text, and the seek-step
            // format is checked separately with 10.
            var keys = Resources.GetResourceSet(CultureInfo.InvariantCulture, true, false)!.Cast<System.Collections.DictionaryEntry>()
                .Select(e => (string)e.Key).Where(k => k.StartsWith("SettingsViewModel_") && k is not
                    ("SettingsViewModel_Decoding" or "SettingsViewModel_PreviewMode" or "SettingsViewModel_ArchiveSeekStepValue"))
                .Concat(["AppShell_MenuDesc", "CamerasViewModel_AllCamerasTitle", "LayoutsViewModel_Title", "ServersViewModel_Title", "AboutViewModel_Title"]);
            Assert.All(keys, key => Assert.Contains($"\"{Es(key)}\"", screen));
            Assert.Contains($"\"{string.Format(Es("SettingsViewModel_ArchiveSeekStepValue"), 10)}\"", screen);
            // The choice is stored at once, before any restart.
            Assert.Equal(LanguageTypeEnum.Spanish, StoredSettings(data).Language);

            phone.Stop();
            phone = Phone.Start(data);
            // The new phone on the same folder starts on the Servers page with its title in
            // Spanish.
            Assert.StartsWith($"= [{Es("ServersViewModel_Title")}]", phone.Run("screen"));
            Assert.Contains("\"Español\"", phone.Run("menu " + Es("SettingsViewModel_Title")));
        }
        finally
        {
            phone.Stop();
            Localizer.SetCulture(before);
        }
    }

    // Each setting is changed on the page, read back after a restart, and used where the app reads it: the camera
    // grid (snapshots or MJPEG, low-latency stream size), shared layouts, the camera page (stream info, screen kept
    // on) and the archive's seek buttons.
    [Fact]
    public async Task SettingsAreKeptAfterRestartAndTakeEffectWhereRead()
    {
        var data = Directory.CreateTempSubdirectory().FullName;
        var phone = Phone.Start(data);
        try
        {
            phone.Run("menu " + T("SettingsViewModel_Title"));
            // MJPEG is picked, then Preview, so the mode ends as Preview; OkButton closes the
            // picker.
            phone.Run("tap " + T("SettingsViewModel_MjpegMode"));
            phone.Run("tap " + T("SettingsViewModel_PreviewMode"));
            phone.Run("tap OkButton");
            // Each toggle flips its switch from the default. The stored values below show that low
            // latency was off and stream info and keep-on were on before.
            foreach (var key in new[] { "MultiViewLowLatencyLabel", "StreamInfoOverlayLabel", "KeepScreenOnLabel" })
                phone.Run("toggle " + T("SettingsViewModel_" + key));
            phone.Run("toggle SharedProfilesSwitch");
            // Tapping the current step, 10, opens the picker, and 40 is chosen.
            phone.Run("tap " + Step(10));
            phone.Run("tap " + Step(40));
            phone.Run("tap OkButton");
            // The phone is stopped first, so the values read are the ones it saved.
            phone.Stop();
            var saved = StoredSettings(data);
            Assert.Equal((true, true, false, false, 40, true), (saved.IsPreviewMode, saved.IsMultiViewLowLatencyEnabled,
                saved.ShowStreamInfoOverlay, saved.KeepScreenOnWhileViewing, saved.ArchiveSeekStepSeconds, saved.IsSharedViewProfilesNeedToLoad));
            // The server is added while the app is stopped, so the restart loads it.
            using (var db = new SQLiteConnection(Path.Combine(data, "files", "Configuration.db")))
                db.Insert(vms.Server("Office"));

            phone = Phone.Start(data);
            var client = $"client={saved.ClientID}";
            // In preview mode the grid requests snapshots tagged with the client ID from settings.
            await TestApp.Until(() => vms.Requests.Any(r => r.Contains("/snapshot") && r.Contains(client)));
            var screen = phone.Run("menu " + T("SettingsViewModel_Title"));
            Assert.Contains($"\"{T("SettingsViewModel_PreviewMode")}\"", screen);
            Assert.Contains($"\"{Step(40)}\"", screen);
            // The five switches in screen order; the optional word matches switches printed with a
            // name.
            Assert.Equal(["on", "off", "off", "on", "off"], Regex.Matches(screen, @"switch(?: \w+)? (on|off)").Select(m => m.Groups[1].Value));
            // With shared profiles on, Layouts shows the server's shared layout.
            Assert.Contains("\"Outdoor\"", phone.Run("menu " + T("LayoutsViewModel_Title")));

            phone.Run("menu " + T("CamerasViewModel_AllCamerasTitle"));
            var camera = phone.Run("tap Entrance") + OnPhone.Until(phone, "wait 200", s => Regex.IsMatch(s, "frames [1-9]"));
            Assert.Matches("frames [1-9]", camera);
            Assert.DoesNotContain("popup:", camera);
            Assert.DoesNotContain("screen: kept on", camera);
            // Parses the archive time label in the page's day-first format.
            DateTime Shown(string archive) => DateTime.ParseExact(Regex.Match(archive, "CurrentArchiveTimeLabel \"(.*)\"").Groups[1].Value,
                "dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture);
            var at = Shown(phone.Run("tap ArchiveLabel"));
            // The seek-back button moves the archive time by the stored 40 s.
            Assert.Equal(at.AddSeconds(-40), Shown(phone.Run("tap \\uF04A")));

            phone.Run("menu " + T("SettingsViewModel_Title"));
            phone.Run("toggle " + T("SettingsViewModel_KeepScreenOnLabel"));
            phone.Run("tap " + T("SettingsViewModel_PreviewMode"));
            phone.Run("tap " + T("SettingsViewModel_MjpegMode"));
            phone.Run("tap OkButton");
            phone.Run("menu " + T("CamerasViewModel_AllCamerasTitle"));
            // In MJPEG mode with low latency still on, the grid asks for 6 fps at 320x180, tagged
            // with the client ID.
            await TestApp.Until(() => vms.Requests.Any(r => r.Contains("/mjpeg?fps=6&width=320&height=180") && r.Contains(client)));
            Assert.Contains("screen: kept on", phone.Run("tap Entrance"));
        }
        finally
        {
            phone.Stop();
        }
    }

    [Fact]
    public void AboutShowsTheAppOpensItsLinksAndCopiesTheClientId()
    {
        var data = Directory.CreateTempSubdirectory().FullName;
        var phone = Phone.Start(data);
        try
        {
            var screen = phone.Run("menu " + T("AboutViewModel_Title"));
            // The page's own view model gives the expected title, website and email texts.
            var about = (AboutViewModel)phone.CurrentPage!.BindingContext;
            var id = StoredSettings(data).ClientID.ToString();
            // The version is shown with three parts.
            foreach (var text in new[] { about.AndroidClientTitle, typeof(App).Assembly.GetName().Version!.ToString(3), about.WebsiteValue, about.EmailValue, id })
                Assert.Contains($"\"{text}\"", screen);
            Assert.Contains("opened: " + about.WebsiteValue, phone.Run("tap WebsiteCard"));
            Assert.Contains("opened: mailto:" + about.EmailValue, phone.Run("tap EmailCard"));
            // Tapping the client ID copies it and shows a toast.
            var copied = phone.Run("tap ClientIdCard");
            Assert.Contains("clipboard: " + id, copied);
            Assert.Contains("toast: " + T("AboutViewModel_ClientIDCopied"), copied);
        }
        finally
        {
            phone.Stop();
        }
    }

    // System is the phone's language when the app has it, else Russian, as None and unknown values are, even after
    // another language was set; an unknown code given as text is English.
    [Fact]
    public void LanguagesNormaliseSystemAndUnknownValues()
    {
        // Both the UI culture and the Localizer culture are saved, since the checks below change
        // them.
        var before = (CultureInfo.CurrentUICulture, Localizer.GetCultureInfo().Name);
        // The phone's language: the process's default culture, which SetCulture leaves alone.
        var phoneLanguage = typeof(CultureInfo).GetField("s_userDefaultCulture", BindingFlags.NonPublic | BindingFlags.Static)!;
        var phoneBefore = phoneLanguage.GetValue(null);
        try
        {
            // The phone is set to Turkish and the app to English; System must still follow the
            // phone, not the set language.
            phoneLanguage.SetValue(null, new CultureInfo("tr-TR"));
            Localizer.SetCulture(LanguageTypeEnum.English);
            Assert.Equal(LanguageTypeEnum.Turkish, Localizer.NormalizeLanguage(LanguageTypeEnum.System));
            phoneLanguage.SetValue(null, new CultureInfo("de-DE"));
            // German is not one of the app's languages, so System falls back to Russian, as the
            // undefined value 42 and None also do.
            Assert.Equal(LanguageTypeEnum.Russian, Localizer.NormalizeLanguage(LanguageTypeEnum.System));
            Assert.Equal(LanguageTypeEnum.Russian, Localizer.NormalizeLanguage((LanguageTypeEnum)42));
            Assert.Equal("ru", Localizer.ToCulture(LanguageTypeEnum.None).Name);
            // A code given as text matches regardless of case.
            Localizer.SetCulture("Es");
            Assert.Equal("es", Localizer.GetCultureInfo().Name);
            Localizer.SetCulture((string)null!);
            Assert.Equal("en", Localizer.GetCultureInfo().Name);
        }
        finally
        {
            // Restores the default culture through the same field, then the Localizer and UI
            // cultures.
            phoneLanguage.SetValue(null, phoneBefore);
            Localizer.SetCulture(before.Item2);
            CultureInfo.CurrentUICulture = before.Item1;
        }
    }

    // Six steps, 10 to 60 s, labelled apart in every language; a stored step outside them shows as 10 s, and a
    // label picked saves its step.
    [Fact]
    public async Task SeekStepsAreSixLabelledStepsAndOthersShowAsTen()
    {
        var before = Localizer.GetCultureInfo().Name;
        try
        {
            foreach (var language in new[] { "ru", "en", "es", "tr" })
            {
                Localizer.SetCulture(language);
                // In each app language the six steps, 10 to 60 s, must format to six different
                // labels.
                Assert.Equal(6, Enumerable.Range(1, 6).Select(n => Step(n * 10)).Distinct().Count());
            }
        }
        finally
        {
            // Restored before the view model part, so Step there uses the original culture.
            Localizer.SetCulture(before);
        }
        var (config, _) = await TestApp.StartAsync();
        var settings = await config.GetSettingsAsync();
        // 15 is not one of the six steps, so the page must show 10 s.
        settings.ArchiveSeekStepSeconds = 15;
        await config.UpdateSettingsAsync(settings);
        var vm = new SettingsViewModel(new StatusBarService(), new ServerMonitorService(), config, new ScreenAwakeService(config));
        // The view model loads its settings asynchronously, so its selection is polled.
        await TestApp.Until(() => vm.SelectedArchiveSeekStep == Step(10));
        Assert.Equal(Enumerable.Range(1, 6).Select(n => Step(n * 10)), vm.ArchiveSeekStepOptions);
        vm.SelectedArchiveSeekStep = Step(60);
        await TestApp.Until(() => StoredSettings(FileSystem.AppDataDirectory).ArchiveSeekStepSeconds == 60);
    }
}

// A VMS stand-in on https that refuses clients without a certificate, and a client certificate (.pfx with the
// password "secret") made in a temp folder.
public sealed class ClientCertificateVms : IDisposable
{
    public ClientCertificateVms()
    {
        // A 2048-bit RSA key and a self-signed certificate for CN=phone, valid from a day before
        // now to a day after.
        using var rsa = RSA.Create(2048);
        using var made = new CertificateRequest("CN=phone", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
        // Pfx is set by its initialiser before the constructor body runs, so its folder exists
        // when the file is written here.
        File.WriteAllBytes(Pfx, made.Export(X509ContentType.Pfx, "secret"));
    }

    public RunningVms Vms { get; } = new("https", "--require-client-cert");

    public string Pfx { get; } = Path.Combine(Directory.CreateTempSubdirectory().FullName, "phone.pfx");

    public void Dispose() => Vms.Dispose();
}

/// <summary>
/// xUnit makes the class fixture once and shares it with both tests, so they use the same
/// certificate and VMS.
/// </summary>
public class ClientCertificateJobTests(ClientCertificateVms certs) : IClassFixture<ClientCertificateVms>
{
    private static string T(string key) => SettingsJobTests.T(key);

    // A picked file that is not a .pfx is refused with the app's message; the certificate picked is copied into the
    // app data folder (a cancelled pick keeps it), and with its password the server that requires a client
    // certificate is added through the Servers page and answers.
    [Fact]
    public async Task PickedCertificateIsCopiedAndOpensTheServerThatRequiresIt()
    {
        var data = Directory.CreateTempSubdirectory().FullName;
        var phone = Phone.Start(data);
        try
        {
            // The stand-in's server certificate is self-signed, which the app accepts only when allowed.
            var config = phone.App.Handler!.MauiContext!.Services.GetRequiredService<ConfigurationService>();
            var allowed = await config.GetSettingsAsync();
            allowed.AllowInvalidServerCertificate = true;
            await config.UpdateSettingsAsync(allowed);
            phone.Run("menu " + T("SettingsViewModel_Title"));
            phone.Run("toggle " + T("SettingsViewModel_ClientCertificateLabel"));
            // A copy with the .p12 extension, the file the picker must refuse.
            var p12 = Path.ChangeExtension(certs.Pfx, ".p12");
            File.Copy(certs.Pfx, p12, true);
            phone.Run("tap " + T("SettingsViewModel_CertificateNotSelectedLabel"));
            // While the picker is open, the next line given to the phone is the picked path; the
            // refusal comes as an error dialog.
            Assert.Contains($"dialog \"{T("Common_Error")}\" \"{T("CertificateStorageService_PfxTint")}\"", phone.Run(p12));
            phone.Run("answer " + T("Common_Ok"));
            phone.Run("tap " + T("SettingsViewModel_CertificateNotSelectedLabel"));
            // A .pfx is accepted and shown under the fixed name of its copy.
            Assert.Contains("\"client_certificate.pfx\"", phone.Run(certs.Pfx));
            var copy = Path.Combine(data, "files", "client_certificate.pfx");
            // Opens the picker again and cancels it with an empty line; the copied certificate
            // stays selected.
            phone.Run("tap client_certificate.pfx");
            Assert.Contains("\"client_certificate.pfx\"", phone.Run(""));
            Assert.Equal(File.ReadAllBytes(certs.Pfx), File.ReadAllBytes(copy));
            phone.Run("type " + T("SettingsViewModel_PfxPassword") + " secret");

            phone.Run("menu " + T("ServersViewModel_Title"));
            phone.Run("tap AddServerButton");
            phone.Run("tap HttpsButton");
            // The IP entry carries the port after a colon.
            foreach (var (entry, text) in new[] { ("NameEntry", "Secure"), ("IPEntry", $"127.0.0.1:{certs.Vms.Port}"), ("UsernameEntry", "admin"), ("PasswordEntry", "admin123") })
                phone.Run($"type {entry} {text}");
            phone.Run("tap AddButton");
            // Polls until the new server's row reads online, which needs the client certificate to
            // be presented.
            await TestApp.Until(() => phone.Run("screen").Contains($"\"Secure\" \"https\" \"127.0.0.1\" \"{T("Common_Online")}\""));
            var settings = SettingsJobTests.StoredSettings(data);
            // The stored path is the app's copy, not the picked file.
            Assert.Equal((true, copy, "secret"), (settings.IsMtlsEnabled, settings.MtlsCertificatePath, settings.MtlsCertificatePassword));
            Assert.Contains(certs.Vms.Requests, r => r.Contains("GET /api/v1/auth user=admin") && r.Contains(settings.ClientID.ToString()));
        }
        finally
        {
            phone.Stop();
        }
    }

    // A self-signed server certificate is refused unless allowed. Without a client certificate, with none picked or
    // with a wrong password the server cannot be reached: the check says so and does not throw; with the right
    // password it answers.
    [Fact]
    public async Task NoOrUnreadableCertificateIsAnUnreachableServer()
    {
        var (config, api) = await TestApp.StartAsync();
        var server = certs.Vms.Server("Secure");
        var settings = await config.GetSettingsAsync();
        (settings.IsMtlsEnabled, settings.MtlsCertificatePath, settings.MtlsCertificatePassword) = (true, certs.Pfx, "secret");
        await config.UpdateSettingsAsync(settings);
        // With the right certificate but the self-signed server certificate not allowed, the
        // server counts as unreachable.
        Assert.True((await api.CheckAuthorizationAsync(server)).ServerUnreachable);
        settings.AllowInvalidServerCertificate = true;
        // mTLS off, no certificate path, and a wrong password must each make the check report
        // unreachable without throwing.
        foreach (var (enabled, path, password) in new[] { (false, certs.Pfx, "secret"), (true, "", ""), (true, certs.Pfx, "wrong") })
        {
            (settings.IsMtlsEnabled, settings.MtlsCertificatePath, settings.MtlsCertificatePassword) = (enabled, path, password);
            await config.UpdateSettingsAsync(settings);
            Assert.True((await api.CheckAuthorizationAsync(server)).ServerUnreachable);
        }
        // The loop left mTLS on with the certificate path and the wrong password, so setting the
        // right password alone completes a valid set.
        settings.MtlsCertificatePassword = "secret";
        await config.UpdateSettingsAsync(settings);
        Assert.True((await api.CheckAuthorizationAsync(server)).IsSuccess);
    }
}
