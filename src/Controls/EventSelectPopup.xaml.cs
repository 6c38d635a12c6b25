/*
 * Shows a modal page that lists every CameraEventType as a new Event, with the types from the
 * given list pre-selected. The caller pushes the page and awaits ShowAsync. OK, Cancel and Back
 * all go through CloseAsync, which completes that task once and then pops the page only if it is
 * the top of the modal stack.
 */
using MobileClientV2.Enums;
using MobileClientV2.Extensions;
using MobileClientV2.Models;

namespace MobileClientV2.Controls;

/// <summary>
/// Modal list of every event type, the given ones selected (matched by Type). OK gives the
/// selected types, Cancel or Back null; either way the page pops itself.
/// </summary>
public partial class EventSelectPopup : ContentPage
{
    private TaskCompletionSource<IEnumerable<Event>?>? _tcs;

    public EventSelectPopup(List<Event> alreadySelected)
    {
        InitializeComponent();

        Title = TitleLabel.Text = Localizer.GetString("EventSelectPopup_PageTitle");
        CancelButton.Text = Localizer.GetString("Common_Cancel");
        OkButton.Text = Localizer.GetString("Common_Ok");
        CancelButton.Clicked += async (_, _) => await CloseAsync(null);
        OkButton.Clicked += async (_, _) => await CloseAsync(EventTypesList.SelectedItems.Cast<Event>().ToList());

        var types = Enum.GetValues<CameraEventType>()
            .Select(x => new Event { Type = x, TypeDescription = x.ToUserString() })
            .ToList();
        EventTypesList.ItemsSource = types;
        var selected = alreadySelected.Select(x => x.Type).ToHashSet();
        // The Event objects are new, so the earlier selection is restored by matching Type, not by
        // reference to the caller's items.
        EventTypesList.SelectedItems = types.Where(x => selected.Contains(x.Type)).Cast<object>().ToList();
    }

    public Task<IEnumerable<Event>?> ShowAsync()
    {
        // Repeat calls return the same pending task. Until this runs, CloseAsync has no source, so
        // the buttons neither complete anything nor pop the page.
        _tcs ??= new TaskCompletionSource<IEnumerable<Event>?>(TaskCreationOptions.RunContinuationsAsynchronously);
        return _tcs.Task;
    }

    protected override bool OnBackButtonPressed()
    {
        _ = CloseAsync(null);
        return true;
    }

    private async Task CloseAsync(IEnumerable<Event>? result)
    {
        var tcs = _tcs;
        if (tcs == null) return;
        // Cleared before completing, so a second click or Back during the pop does nothing.
        _tcs = null;
        tcs.TrySetResult(result);

        if (Navigation.ModalStack.Count > 0 && ReferenceEquals(Navigation.ModalStack[^1], this))
            await Navigation.PopModalAsync();
    }
}
