// Stands in for the Android device's screen and touch: prints what is on screen (the flyout when open, the page or
// top modal page, list items, dialogs, native popup windows, toasts) and finds what a command names (an x:Name, a
// text, a placeholder; "@N" picks the Nth match) to tap, type into or toggle.
using System.Collections;
using System.Reflection;
using System.Text;
using Android.Views;
using Android.Widget;
using Button = Microsoft.Maui.Controls.Button;
using ImageButton = Microsoft.Maui.Controls.ImageButton;
using View = Microsoft.Maui.Controls.View;

namespace MobileClientV2.Device;

public sealed partial class Phone
{
    private static readonly MethodInfo SendTapped = typeof(TapGestureRecognizer).GetMethod("SendTapped", BindingFlags.NonPublic | BindingFlags.Instance)!;
    private static readonly Dictionary<Type, FieldInfo[]> NameFields = new();
    private readonly Dictionary<ItemsView, List<(object Item, Element View)>> _items = new();
    private Dictionary<Element, string> _names = new();
    private bool _screenKeptOn;

    // The page the user sees: the top modal page, else the shell's (or navigation page's) current page.
    public Page? CurrentPage => Window.Navigation.ModalStack.LastOrDefault() ?? Window.Page switch
    {
        Shell shell => shell.CurrentPage,
        NavigationPage navigation => navigation.CurrentPage,
        var page => page
    };

    private Shell? OpenFlyout => Window.Navigation.ModalStack.Count == 0 && Window.Page is Shell { FlyoutIsPresented: true } shell ? shell : null;

    // What is on screen, in order: the open flyout's header and content, then the page.
    private IEnumerable<Element> VisibleElements()
    {
        if (OpenFlyout is { } shell)
            foreach (var part in new[] { shell.FlyoutHeader, shell.FlyoutContent }.OfType<Element>())
                foreach (var element in Walk(part))
                    yield return element;
        if (CurrentPage is { } page)
            foreach (var element in Walk(page))
                yield return element;
    }

    private IEnumerable<Element> Walk(Element element)
    {
        if (element is VisualElement { IsVisible: false })
            yield break;
        yield return element;
        // A border's stroke shape is no child on screen (a style's shape is shared by every border using it).
        var children = element is ItemsView list ? Realize(list) : ((IVisualTreeElement)element).GetVisualChildren().OfType<Element>()
            .Where(c => c != (element as Border)?.StrokeShape);
        foreach (var child in children.ToList())
            foreach (var descendant in Walk(child))
                yield return descendant;
    }

    // A list's items as the platform's list view would show them: each item's template content bound to the item
    // (the empty view when there are none).
    private IEnumerable<Element> Realize(ItemsView list)
    {
        var entries = new List<(object, DataTemplate?)>();
        foreach (var item in list.ItemsSource ?? Array.Empty<object>())
            if (list is GroupableItemsView { IsGrouped: true } grouped && item is IEnumerable group)
            {
                entries.Add((item, grouped.GroupHeaderTemplate));
                entries.AddRange(group.Cast<object>().Select(i => (i, list.ItemTemplate)));
            }
            else
                entries.Add((item, list.ItemTemplate));
        if (!_items.TryGetValue(list, out var old))
            list.ScrollToRequested += (_, e) => ScrollList(list, e.Index);
        old ??= new();
        var realized = new List<(object Item, Element View)>();
        for (var i = 0; i < entries.Count; i++)
        {
            var (item, template) = entries[i];
            if (i < old.Count && Equals(old[i].Item, item))
            {
                realized.Add(old[i]);
                continue;
            }
            while (template is DataTemplateSelector selector)
                template = selector.SelectTemplate(item, list);
            var view = template?.CreateContent() as Element ?? new Label { Text = item?.ToString() };
            view.BindingContext = item;
            list.AddLogicalChild(view);
            realized.Add((item!, view));
        }
        foreach (var (_, view) in old.Where(o => !realized.Contains(o)))
            list.RemoveLogicalChild(view);
        _items[list] = realized;
        // The empty view becomes the list's child, as the platform's adapter makes it, and so takes its binding context.
        if (realized.Count == 0 && list.EmptyView is Element { Parent: null } emptyView)
            list.AddLogicalChild(emptyView);
        if (realized.Count == 0)
            return list.EmptyView switch { Element empty => [empty], string text => [new Label { Text = text }], _ => [] };
        return realized.Select(r => r.View);
    }

    // x:Names of the elements on screen, from the fields the XAML compiler gave the app's pages and controls.
    private Dictionary<Element, string> Names(List<Element> elements)
    {
        var names = new Dictionary<Element, string>();
        foreach (var owner in elements.Where(e => e.GetType().Assembly == AppAssembly))
        {
            if (!NameFields.TryGetValue(owner.GetType(), out var fields))
                // The fields of the app's base classes too (a page deriving from another page).
                NameFields[owner.GetType()] = fields = Bases(owner.GetType()).SelectMany(t => t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    .Where(f => typeof(Element).IsAssignableFrom(f.FieldType) && f.GetCustomAttribute<System.Runtime.CompilerServices.CompilerGeneratedAttribute>() == null)
                    .ToArray();
            foreach (var field in fields)
                if (field.GetValue(owner) is Element named)
                    names.TryAdd(named, field.Name);
        }
        return names;
    }

    private static IEnumerable<Type> Bases(Type type)
    {
        for (var t = type; t != null && t.Assembly == AppAssembly; t = t.BaseType)
            yield return t;
    }

    private string Render(string? message)
    {
        var screen = new StringBuilder();
        var elements = VisibleElements().ToList();
        _names = Names(elements);
        if (_paused)
            screen.AppendLine("(app in background)");
        else
        {
            var page = CurrentPage;
            var mark = Window.Navigation.ModalStack.Count > 0 ? "modal " : page?.Navigation.NavigationStack.Count > 1 ? "< " : Window.Page is Shell ? "= " : "";
            if (_toolbarButton?.IsFocused == true && mark is "< " or "= ")
                mark += "(focused) ";
            if (OpenFlyout != null)
                screen.AppendLine("flyout:");
            var pageShown = false;
            // A selected item is highlighted.
            var items = _items.SelectMany(l => l.Value.Select((r, i) => (r.View, $"{i + 1}" + (l.Key is SelectableItemsView s &&
                (Equals(s.SelectedItem, r.Item) || s.SelectedItems.Contains(r.Item)) ? " (selected)" : "")))).ToDictionary(r => r.View, r => r.Item2);
            for (var i = 0; i < elements.Count; i++)
            {
                if (elements[i] == page)
                {
                    screen.AppendLine($"{mark}[{(string.IsNullOrEmpty(page.Title) ? page.GetType().Name : Show(page.Title))}]");
                    pageShown = true;
                }
                else if (items.TryGetValue(elements[i], out var number))
                {
                    var end = i + 1;
                    while (end < elements.Count && IsInside(elements[end], elements[i]))
                        end++;
                    var texts = elements.Skip(i).Take(end - i).Select(e => Describe(e, true)).OfType<string>();
                    var focused = Describe(elements[i], true) == null && Focused(elements[i]) ? " (focused)" : "";
                    screen.AppendLine($"    item {number}{focused}: {string.Join(" ", texts)}");
                    i = end - 1;
                }
                else if (Describe(elements[i], false) is { } line)
                    screen.AppendLine((pageShown || OpenFlyout == null ? "  " : "    ") + line);
                // A focused element shown by no line of its own (a card, a page's focus root): its name or what it holds.
                else if (Focused(elements[i]))
                    screen.AppendLine((pageShown || OpenFlyout == null ? "  " : "    ") + "(focused) " + (_names.GetValueOrDefault(elements[i]) ??
                        string.Join(" ", elements.Skip(i + 1).TakeWhile(e => IsInside(e, elements[i])).Select(e => Describe(e, true)).OfType<string>())));
            }
        }
        if (!_paused)
            screen.Append(Status());
        foreach (var popup in PopupWindow.Showing)
            screen.AppendLine("popup: " + string.Join(" ", NativeViews(popup.ContentView).OfType<TextView>().Where(t => !string.IsNullOrEmpty(t.Text))
                .Select(t => t is Android.Widget.Button ? $"[{Show(t.Text!)}]" : Quote(t.Text!))));
        foreach (var dialog in _dialogs)
            screen.AppendLine((dialog.Buttons.Length == 0 ? "input " : "dialog ") + Quote(dialog.Title ?? "") +
                (dialog.Message is { } text ? " " + Quote(text) : "") + string.Concat(dialog.Buttons.Select(b => $" [{Show(b)}]")));
        // The screen kept on by the app (its window's KeepScreenOn flag) shows when that changes.
        if (_activity.Window.Flags.HasFlag(WindowManagerFlags.KeepScreenOn) != _screenKeptOn)
            Note((_screenKeptOn = !_screenKeptOn) ? "screen: kept on" : "screen: may sleep");
        lock (_notes)
        {
            foreach (var note in _notes)
                screen.AppendLine(note);
            _notes.Clear();
        }
        if (message != null)
            screen.AppendLine("> " + message);
        return screen.ToString().TrimEnd();
    }

    private static bool IsInside(Element element, Element ancestor)
    {
        for (var e = element.Parent; e != null; e = e.Parent)
            if (e == ancestor)
                return true;
        return false;
    }

    private string? Describe(Element element, bool brief)
    {
        var name = _names.TryGetValue(element, out var n) ? " " + n : "";
        var line = element switch
        {
            Label label when Text(label) is { Length: > 0 } text => brief ? Quote(text) : $"label{name} {Quote(text)}",
            Button button => brief ? $"[{Show(button.Text ?? "")}]" : $"button{name} {Quote(button.Text ?? "")}",
            ImageButton => $"imagebutton{name}",
            InputView input => $"entry{name} " + (string.IsNullOrEmpty(input.Placeholder) ? "" : $"({Show(input.Placeholder)}) ") +
                Quote(input is Entry { IsPassword: true } ? new string('*', input.Text?.Length ?? 0) : input.Text ?? ""),
            Switch toggle => $"switch{name} {(toggle.IsToggled ? "on" : "off")}",
            CheckBox check => $"checkbox{name} {(check.IsChecked ? "[x]" : "[ ]")}",
            Picker picker => $"picker{name} {Quote(picker.SelectedItem?.ToString() ?? "")}",
            ActivityIndicator { IsRunning: true } => "busy",
            GraphicsView => $"graphics{name}",
            Image { Source: not null } => $"image{name}",
            _ when element.Handler?.PlatformView is SurfaceView view => $"video{name} " + (view.Holder.Surface is { } s
                ? $"frames {s.FramesRendered} {s.FrameWidth}x{s.FrameHeight}" : "(no surface)") + Zoom(element),
            _ => null
        };
        if (line != null && element is VisualElement { IsEnabled: false })
            line += " (disabled)";
        if (line != null && Focused(element))
            line += " (focused)";
        return line;
    }

    private static bool Focused(Element element) => element.Handler?.PlatformView is Android.Views.View { IsFocused: true };
    // How the view and its holders are scaled and moved, as the user sees the picture.
    private static string Zoom(Element element)
    {
        double scale = 1, x = 0, y = 0;
        for (var v = element as VisualElement; v != null; v = v.Parent as VisualElement)
            (scale, x, y) = (scale * v.Scale, x + v.TranslationX, y + v.TranslationY);
        return scale == 1 && x == 0 && y == 0 ? "" : FormattableString.Invariant($" zoom {scale:0.##}x pan {x:0},{y:0}");
    }

    // The system's state where it is not the default: orientation, hidden bars, locked flyout, sound playing.
    private string Status()
    {
        var window = _activity.Window;
        var status = new List<string>();
        if (_activity.Resources.Configuration.Orientation == Android.Content.Res.Orientation.Landscape && !IsTv)
            status.Add("landscape");
        if (AndroidX.Core.View.WindowInsetsControllerCompat.HiddenBars.GetValueOrDefault(window) != 0)
            status.Add("system bars hidden");
        if (_drawer?.DrawerLockMode == AndroidX.DrawerLayout.Widget.DrawerLayout.LockModeLockedClosed)
            status.Add("flyout swipe off");
        if (Android.Media.AudioTrack.PlayingCount > 0)
            status.Add("sound playing");
        return status.Count == 0 ? "" : $"status: {string.Join(", ", status)}\n";
    }

    private static string Text(Label label) => label.FormattedText is { } formatted ? string.Concat(formatted.Spans.Select(s => s.Text)) : label.Text ?? "";

    private static string Quote(string text) => "\"" + Show(text) + "\"";

    // Icon-font glyphs (private use area) are shown as \uXXXX.
    private static string Show(string text) =>
        string.Concat(text.Select(c => c >= '\uE000' && c <= '\uF8FF' ? $"\\u{(int)c:X4}" : c == '\n' ? " " : c.ToString()));

    private static IEnumerable<Android.Views.View> NativeViews(Android.Views.View view)
    {
        if (view.Visibility != ViewStates.Visible)
            yield break;
        yield return view;
        if (view is ViewGroup group)
            for (var i = 0; i < group.ChildCount; i++)
                foreach (var child in NativeViews(group.GetChildAt(i)!))
                    yield return child;
    }

    // The element a command names, "@N" for the Nth: by x:Name, then by its text or placeholder, then by text part.
    // When what it names is not of the kind wanted, the nearest such element around it (e.g. the switch next to
    // its label).
    private Element? Find(string what, Func<Element, bool> wanted)
    {
        var at = what.LastIndexOf('@');
        var nth = 1;
        if (at > 0 && int.TryParse(what[(at + 1)..], out var k))
            (nth, what) = (k, what[..at]);
        var elements = VisibleElements().ToList();
        _names = Names(elements);
        string? TextOf(Element e) => e switch
        {
            Label l => Text(l),
            Button b => b.Text,
            InputView i => i.Text,
            Image { Source: not null } => "image",
            _ => null
        };
        var matches = elements.Where(e => _names.GetValueOrDefault(e) == what).Concat(
            elements.Where(e => Show(TextOf(e) ?? "") == what || e is InputView i && i.Placeholder == what || e.AutomationId == what)).Concat(
            elements.Where(e => what.Length > 0 && (TextOf(e)?.Contains(what, StringComparison.OrdinalIgnoreCase) ?? false)))
            .Distinct().ToList();
        var wantedMatches = matches.Where(wanted).ToList();
        if (wantedMatches.Count >= nth)
            return wantedMatches[nth - 1];
        if (matches.Count < nth)
            return null;
        for (var around = matches[nth - 1].Parent; around != null; around = around.Parent)
            if (elements.FirstOrDefault(e => wanted(e) && IsInside(e, around)) is { } near)
                return near;
        return null;
    }

    // A tap: a native popup's view, else what the text names or the nearest thing around it that takes taps
    // (button, tap gesture, switch, check box, list item, entry).
    private string? Tap(string what)
    {
        foreach (var popup in PopupWindow.Showing.Reverse())
            foreach (var view in NativeViews(popup.ContentView).OfType<TextView>().Where(t => Show(t.Text ?? "") == what))
                for (Android.Views.View? v = view; v != null; v = v.Parent as Android.Views.View)
                    if (v.PerformClick())
                        return null;
        var element = Find(what, _ => true);
        if (element == null)
            return NotFound(what);
        for (var e = element; e != null && e is not Page; e = e.Parent)
        {
            if (e is VisualElement { IsEnabled: false })
                return $"'{what}' is disabled";
            switch (e)
            {
                case IButton button:
                    button.Pressed();
                    button.Released();
                    button.Clicked();
                    return null;
                case View view when view.GestureRecognizers.OfType<TapGestureRecognizer>().Where(t => t.NumberOfTapsRequired == 1).ToList() is { Count: > 0 } taps:
                    foreach (var tap in taps)
                        SendTapped.Invoke(tap, [view, null]);
                    return null;
                case Switch toggle:
                    toggle.IsToggled = !toggle.IsToggled;
                    return null;
                case CheckBox check:
                    check.IsChecked = !check.IsChecked;
                    return null;
                case InputView input:
                    input.Focus();
                    return null;
                case View view and IGraphicsView graphics:
                    PointF[] centre = [new((float)view.Width / 2, (float)view.Height / 2)];
                    graphics.StartInteraction(centre);
                    graphics.EndInteraction(centre, true);
                    return null;
            }
            if (e.Parent is SelectableItemsView { SelectionMode: not SelectionMode.None } list && _items.GetValueOrDefault(list)?.FirstOrDefault(r => r.View == e) is { View: not null } row)
            {
                if (list.SelectionMode == SelectionMode.Single)
                    list.SelectedItem = row.Item;
                else if (!list.SelectedItems.Remove(row.Item))
                    list.SelectedItems.Add(row.Item);
                return null;
            }
        }
        return $"nothing to tap at '{what}'";
    }
}
