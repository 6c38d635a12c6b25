/*
 * Runs the events screens end to end on a Phone started in a new temp folder, with the running VMS
 * added as Office through the Servers page. Tests drive the phone with text commands (menu, tap,
 * type, scroll, wait, answer, screen). They assert on the screen text that Phone.Run returns,
 * where labels and list items appear as quoted texts. T, Time and Quote build the expected strings
 * in the current culture. Where the text is not enough, tests read the EventsPage view model or
 * its visual tree, and every test stops its phone in finally.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using MobileClientV2.Controls;
using MobileClientV2.Device;
using MobileClientV2.Enums;
using MobileClientV2.Extensions;
using MobileClientV2.Graphics.Common;
using MobileClientV2.Views;

namespace MobileClientV2.Tests;

// The events jobs on the device stand-in against the VMS stand-in: filters, search with its pages and overlay, frames
// and details, and one camera's events from its page.
[Collection(VmsCollection.Name)]
public class EventsJobTests(RunningVms vms)
{
    [Fact]
    public void ServerTimesCamerasAndTypesAreChosenAndKeptInOrder()
    {
        var phone = Start();
        try
        {
            // Tapping Server lists the servers with Office as item 1, and choosing Office@2 closes
            // the list.
            Assert.Contains("item 1: \"Office\"", phone.Run("tap " + T("Common_Server")));
            Assert.DoesNotContain("item 1:", phone.Run("tap Office@2"));
            // Picking 4 hours sets To exactly four hours after From.
            Run(phone, "tap " + T("EventsViewModel_Interval10min"), "tap " + T("EventsViewModel_Interval4hours"));
            var vm = ((EventsPage)phone.CurrentPage!).ViewModel!;
            Assert.Equal(TimeSpan.FromHours(4), vm.SelectedDateTimeTo - vm.SelectedDateTimeFrom);

            // From after To moves To 10 minutes past it; To before From moves From 10 minutes before it.
            var first = vm.SelectedDateTimeFrom.Date.AddDays(1 - vm.SelectedDateTimeFrom.Day).AddMonths(1);
            // From at 10:00 on that day is later than To, so To becomes 10:10 (610 minutes) and
            // the interval caption turns to SelectInterval.
            var screen = Run(phone, "tap " + T("Common_From"), "tap ›", "tap 1", "type _timeEntry 10:00:00", "tap OkButton");
            Assert.Contains(Quote(T("EventsViewModel_SelectInterval")), screen);
            Assert.Contains(Quote(Time(first.AddHours(10))) + "\n  label " + Quote(T("Common_To")) + "\n  label " + Quote(Time(first.AddMinutes(610))), screen);
            // To at 09:00 is then before From, so From becomes 08:50 (530 minutes).
            screen = Run(phone, "tap " + T("Common_To"), "tap 1", "type _timeEntry 09:00:00", "tap OkButton");
            Assert.Contains(Quote(Time(first.AddMinutes(530))) + "\n  label " + Quote(T("Common_To")) + "\n  label " + Quote(Time(first.AddHours(9))), screen);

            // Only Entrance is picked, so the filter reports one selected camera.
            Run(phone, "tap " + T("EventsViewModel_FiltersTitle"), "tap " + T("Common_SelectCameras"), "tap Entrance");
            Assert.Contains(Quote($"{T("Common_SelectedCameras")}: 1"), phone.Run("tap OkButton"));
            phone.Run("tap " + T("Common_SelectEvents"));
            // The tapped event type is marked as selected on screen.
            Assert.Contains($"(selected): {Quote(CameraEventType.Motion.ToUserString())}", phone.Run("tap " + CameraEventType.Motion.ToUserString()));
            Assert.Contains(Quote($"{T("Common_SelectedEvents")}: 1"), phone.Run("tap OkButton"));

            // The interval is widened to a day. The first two quoted texts of every result are
            // then Motion detection and Entrance.
            var items = Items(Run(phone, "tap " + T("EventsViewModel_SelectInterval"), "tap " + T("EventsViewModel_IntervalDay"), "tap " + T("Common_Search")));
            Assert.NotEmpty(items);
            Assert.All(items, item => Assert.Equal(["Motion detection", "Entrance"], item[..2]));
        }
        finally
        {
            phone.Stop();
        }
    }

    [Fact]
    public void SearchShowsNewestFirstByPagesOf50WithCancelCollapseAndBackToFilters()
    {
        var phone = Start();
        // A free loopback port is found and released, so at first nothing listens there and the
        // server is unreachable.
        var held = new TcpListener(IPAddress.Loopback, 0);
        held.Start();
        var port = ((IPEndPoint)held.LocalEndpoint).Port;
        held.Stop();
        try
        {
            // A server that cannot be reached finds nothing; one that takes the request and never answers keeps the
            // overlay until Cancel.
            AddServer(phone, "Held", port);
            // Answering yes adds the unreachable server anyway.
            phone.Run("answer " + T("Common_Yes"));
            var screen = Run(phone, "menu " + T("EventsViewModel_Title"), "tap " + T("Common_Server"), "tap Held", "tap " + T("Common_Search"));
            Assert.DoesNotContain("crash", screen);
            // A listener on the same port accepts the connection but never answers, so the search
            // stays busy under the loading label.
            held = new TcpListener(IPAddress.Loopback, port);
            held.Start();
            screen = phone.Run("tap " + T("Common_Search"));
            Assert.Contains($"busy\n  label {Quote(T("EventsViewModel_LoadingEvents"))}", screen);
            // Cancel removes the overlay and brings the Search button back.
            screen = phone.Run("tap " + T("Common_Cancel"));
            Assert.DoesNotContain("busy", screen);
            Assert.Contains($"button {Quote(T("Common_Search"))}", screen);

            screen = Run(phone, "tap " + T("Common_Server"), "tap Office", "tap " + T("EventsViewModel_FiltersTitle"),
                "tap " + T("EventsViewModel_Interval10min"), "tap " + T("EventsViewModel_IntervalWeek"), "tap " + T("Common_Search"));
            // The fourth quoted text of each item is its time, parsed in the app's culture to
            // check the order.
            var times = Items(screen).Select(item => DateTime.Parse(item[3], Localizer.GetCultureInfo())).ToList();
            // The first page holds exactly 50 events, newest first. While results show, Search and
            // the back button are hidden.
            Assert.Equal(50, times.Count);
            Assert.Equal(times.OrderDescending(), times);
            Assert.DoesNotContain(T("Common_Search"), screen);
            Assert.DoesNotContain("BackToFiltersButton", screen);

            // Scrolling to the end adds the next 50: 100 in all, still descending, with the first
            // 50 unchanged and the back button now shown.
            screen = phone.Run("scroll EventsCollection end");
            var more = Items(screen).Select(item => DateTime.Parse(item[3], Localizer.GetCultureInfo())).ToList();
            Assert.Equal(100, more.Count);
            Assert.Equal(more.OrderDescending(), more);
            Assert.Equal(times, more.Take(50));
            Assert.Contains("button BackToFiltersButton", screen);
            // Back to filters shows Search again with the filter panel collapsed, so Select
            // cameras is not on screen.
            screen = phone.Run("tap BackToFiltersButton");
            Assert.Contains($"button {Quote(T("Common_Search"))}", screen);
            Assert.DoesNotContain(T("Common_SelectCameras"), screen);
            // The button fades out; a busy machine may need the fade's time.
            screen = phone.Run("wait 1000");
            Assert.DoesNotContain("BackToFiltersButton", screen);
        }
        finally
        {
            phone.Stop();
            held.Stop();
        }
    }

    [Fact]
    public void FramedEventsShowThumbnailsAndOpenTheirDetails()
    {
        var phone = Start();
        try
        {
            Run(phone, "tap " + T("EventsViewModel_Interval10min"), "tap " + T("EventsViewModel_IntervalDay"), "tap " + T("Common_Search"));
            var vm = ((EventsPage)phone.CurrentPage!).ViewModel!;
            // The first 20 events with a frame are the ones expected to show thumbnails.
            var framed = vm.Events.Where(e => e.IsFrameAttached).Take(20).ToList();
            // The test waits until exactly 20 items are drawn as images.
            var screen = Until(phone, s => Regex.Matches(s, @"item \d+: image").Count == 20);
            // An event appears as an image item with its four texts exactly when it is one of
            // those 20.
            Assert.All(vm.Events, e => Assert.Equal(framed.Contains(e), screen.Contains($": image {Quote(e.TypeDescription)} {Quote(e.CameraName)} {Quote(e.ShortDescription)} {Quote(Time(e.Time))}")));

            var boxed = framed.FindIndex(e => e.Rect.Width > 0); // a "Connection restored" frame has no box
            // Image items are counted from 1, hence boxed + 1.
            screen = phone.Run($"tap image@{boxed + 1}");
            var ev = framed[boxed];
            // The details popup shows the camera, the type, the label tapped later to close it,
            // the image, the long description and the time as dd.MM.yyyy HH:mm:ss.
            Assert.Contains(string.Join("\n  ", "", $"label {Quote(ev.CameraName)}", $"label {Quote(ev.TypeDescription)}", "label \"\\uF00D\"", "image",
                $"label {Quote(ev.LongDescription)}", $"label {Quote(ev.Time.ToString("dd.MM.yyyy HH:mm:ss"))}"), screen);
            // The popup's frame view holds the event's own Rect instance as its detection
            // rectangle.
            var frame = ((EventsPage)phone.CurrentPage!).FindByName<EventDetailsPopup>("EventDetailsPopup").GetVisualTreeDescendants().OfType<EventFrameView>().Single();
            Assert.True(ev.Rect.Width > 0);
            Assert.Same(ev.Rect, frame.DetectionRect);
            // Tapping that label closes the popup, so the long description leaves the screen.
            Assert.DoesNotContain(ev.LongDescription, phone.Run("tap \\uF00D"));
        }
        finally
        {
            phone.Stop();
        }
    }

    [Fact]
    public void CameraPageOpensTheLastHourOfItsCamera()
    {
        var phone = Start();
        try
        {
            // From All cameras, Entrance's EventsLabel opens the events for that camera.
            Run(phone, "menu " + T("CamerasViewModel_AllCamerasTitle"), "tap Entrance", "tap EventsLabel");
            var screen = Until(phone, s => s.Contains("item 1:"));
            // The screen starts with a back marker and the Events title.
            Assert.StartsWith($"< [{T("EventsViewModel_Title")}]", screen);
            var vm = ((EventsPage)phone.CurrentPage!).ViewModel!;
            // The interval is one hour, give or take 0.01 minutes.
            Assert.InRange((vm.SelectedDateTimeTo - vm.SelectedDateTimeFrom).TotalMinutes, 59.99, 60.01);
            // The header shows From, a dash and To.
            Assert.Contains(Quote(Time(vm.SelectedDateTimeFrom)) + "\n  label \"-\"\n  label " + Quote(Time(vm.SelectedDateTimeTo)), screen);
            Assert.NotEmpty(Items(screen));
            // Every result belongs to Entrance.
            Assert.All(Items(screen), item => Assert.Equal("Entrance", item[1]));
        }
        finally
        {
            phone.Stop();
        }
    }

    // A phone with the stand-in added as "Office" through the Servers page, on the Events page.
    private Phone Start()
    {
        // Each phone gets a new temp folder, so stored data is never shared between tests.
        var phone = Phone.Start(Directory.CreateTempSubdirectory().FullName);
        AddServer(phone, "Office", vms.Port);
        phone.Run("menu " + T("EventsViewModel_Title"));
        return phone;
    }

    // Returns once the server check is over (the page closed, or asks whether to add an unreachable server).
    private static void AddServer(Phone phone, string name, int port)
    {
        Run(phone, "menu " + T("ServersViewModel_Title"), "tap AddServerButton", $"type NameEntry {name}", $"type IPEntry 127.0.0.1:{port}",
            "type UsernameEntry admin", "type PasswordEntry admin123", "tap AddButton");
        // The check is over once no busy line is left on screen.
        Until(phone, s => !s.Contains("\n  busy"));
    }

    // Runs the lines in turn; the screen after the last.
    private static string Run(Phone phone, params string[] lines) => lines.Aggregate("", (_, line) => phone.Run(line));

    /// <summary>
    /// Polls the screen every 100 ms up to 50 times, about 5 s. It returns the last screen even if
    /// done never held, so the caller's assertion reports the failure.
    /// </summary>
    private static string Until(Phone phone, Func<string, bool> done)
    {
        var screen = phone.Run("screen");
        for (var i = 0; i < 50 && !done(screen); i++)
            screen = phone.Run("wait 100");
        return screen;
    }

    // The quoted texts of each list item on screen.
    private static List<string[]> Items(string screen) => screen.Split('\n').Where(line => line.StartsWith("    item "))
        .Select(line => Regex.Matches(line, "\"([^\"]*)\"").Select(m => m.Groups[1].Value).ToArray()).ToList();

    /// <summary>
    /// Texts are looked up in the current culture, as the screens show them.
    /// </summary>
    private static string T(string key) => Localizer.GetString(key);

    /// <summary>
    /// The general G pattern in the app's culture is the form the screens use for times.
    /// </summary>
    private static string Time(DateTime time) => time.ToString("G", Localizer.GetCultureInfo());

    private static string Quote(string text) => $"\"{text}\"";
}
