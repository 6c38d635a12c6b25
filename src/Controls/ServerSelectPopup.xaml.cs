/*
 * Shows an overlay inside the host page rather than pushing a page. ShowAsync fills the list,
 * makes the view visible and returns a task. Complete finishes that task with the tapped server or
 * null and hides the view. TryClose lets the host close the overlay from its own Back handling.
 */
using MobileClientV2.Models;

namespace MobileClientV2.Controls;

/// <summary>
/// Inline server list: a tap on a server closes it with that server, Cancel, the backdrop or Back
/// with null.
/// </summary>
public partial class ServerSelectPopup : ContentView
{
    private TaskCompletionSource<Server?>? _tcs;

    public ServerSelectPopup()
    {
        InitializeComponent();
    }

    public Task<Server?> ShowAsync(IEnumerable<Server> servers)
    {
        // While the overlay is open, a second call gets the same task and the list is not
        // refreshed.
        if (_tcs != null) return _tcs.Task;

        _tcs = new TaskCompletionSource<Server?>(TaskCreationOptions.RunContinuationsAsynchronously);
        TitleLabel.Text = Localizer.GetString("EventsViewModel_SelectServer");
        CancelButton.Text = Localizer.GetString("Common_Cancel");
        // Clearing the selection first lets the same server be tapped again; the empty selection
        // change this causes does not complete.
        ServersList.SelectedItem = null;
        ServersList.ItemsSource = servers.ToList();
        IsVisible = true;
        return _tcs.Task;
    }

    public bool TryClose()
    {
        if (_tcs == null) return false;
        Complete(null);
        return true;
    }

    private void OnServerSelected(object? sender, SelectionChangedEventArgs e)
    {
        if (e.CurrentSelection.FirstOrDefault() is Server server)
            Complete(server);
    }

    private void OnOverlayTapped(object? sender, EventArgs e) => Complete(null);

    private void Complete(Server? result)
    {
        var tcs = _tcs;
        _tcs = null;
        IsVisible = false;
        tcs?.TrySetResult(result);
    }
}
