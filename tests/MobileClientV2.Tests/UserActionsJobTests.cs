/*
 * Checks the user actions page against the shared VMS, named "Office", and a private OwnVms, named
 * "Branch", which the test can stop, edit and restart. OnPhone.Start registers the given servers.
 * OnPhone.Until runs a command and repeats until the screen text meets a condition, so the asserts
 * do not depend on timing. The first test checks that the list covers each server and refreshes.
 * The second checks what a tapped action does, using Branch's ActionLog to see whether the server
 * ran it.
 */
namespace MobileClientV2.Tests;

// The user actions page's jobs on the device stand-in, against the VMS stand-in and one of the test's own.
[Collection(VmsCollection.Name)]
public class UserActionsJobTests(RunningVms vms)
{
    /// <summary>
    /// Builds one row as shown on screen: the icon, name, description and server name, each in
    /// quotes.
    /// </summary>
    private static string Action(string name, string description, string server) =>
        $"\"\\uF14A\" \"{name}\" \"{description}\" \"{server}\"";

    [Fact]
    public void ListShowsEachServersEnabledActionsAndRefreshes()
    {
        using var branch = new OwnVms();
        var phone = OnPhone.Start(out _, ("Office", vms.Port), ("Branch", branch.Port));
        try
        {
            // Waiting for item 4 means both servers' actions have loaded before the text is
            // checked.
            var screen = OnPhone.Until(phone, OnPhone.Menu("UserActionsViewModel_Title"), s => s.Contains("item 4"));
            var open = ("Open gate", "Opens the parking gate for 10 seconds");
            var lights = ("Yard lights", "Switches the yard lights on");
            // Rows come grouped by server, Office's first, each with the same two actions in the
            // same order.
            Assert.Contains($"item 1: {Action(open.Item1, open.Item2, "Office")}\n    item 2: {Action(lights.Item1, lights.Item2, "Office")}\n" +
                $"    item 3: {Action(open.Item1, open.Item2, "Branch")}\n    item 4: {Action(lights.Item1, lights.Item2, "Branch")}\n", screen);
            Assert.DoesNotContain("Siren", screen);

            branch.Stop();
            // Once Branch is stopped, Refresh must drop its rows and leave Office's two.
            OnPhone.Until(phone, "tap RefreshButton", s => s.Contains("item 2") && !s.Contains("Branch"));
        }
        finally
        {
            phone.Stop();
        }
    }

    [Fact]
    public void TappedActionRunsOrIsReportedNotCompletedWhenTheServerRefusesIt()
    {
        using var branch = new OwnVms();
        var phone = OnPhone.Start(out _, ("Branch", branch.Port));
        try
        {
            OnPhone.Until(phone, OnPhone.Menu("UserActionsViewModel_Title"), s => s.Contains("Yard lights"));
            var ok = Localizer.GetString("Common_Ok");
            var done = $"dialog \"{Localizer.GetString("Common_Success")}\" \"{Localizer.GetString("UserActionsViewModel_Completed")}\" [{ok}]";
            Assert.EndsWith(done, OnPhone.Until(phone, "tap Yard lights", s => s.EndsWith(done)));
            // Exactly one log line shows the server ran the action once.
            Assert.Contains("user action 'yard-lights'", Assert.Single(File.ReadAllLines(branch.ActionLog)));
            phone.Run("answer " + ok);

            // The server's data now has the action disabled; the list still shows it.
            branch.Stop();
            // The list is not refreshed after the restart, so the row stays on screen while the
            // server now refuses it.
            File.WriteAllText(branch.Json, File.ReadAllText(branch.Json).Replace("\"Switches the yard lights on\"", "\"Switches the yard lights on\", \"isDisabled\": true"));
            branch.Start();
            var refused = $"dialog \"{Localizer.GetString("Common_Error")}\" \"{Localizer.GetString("UserActionsViewModel_NotCompleted")}\" [{ok}]";
            Assert.EndsWith(refused, OnPhone.Until(phone, "tap Yard lights", s => s.EndsWith(refused)));
            // The log still holds one line, so the refused tap did not run the action.
            Assert.Single(File.ReadAllLines(branch.ActionLog));
        }
        finally
        {
            phone.Stop();
        }
    }
}
