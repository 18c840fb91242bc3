using System;
using System.Collections.Specialized;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.VisualTree;
using Nfc.Core.Help;
using Nfc.Core.Localization;
using Nfc.Core.Records;
using App.Avalonia.ViewModels;

namespace App.Avalonia;

public partial class MainWindow : Window
{
    private async Task<bool> ConfirmAsync(string text, string yes) =>
        await new ConfirmDialog(text, yes).ShowDialog<bool>(this);

    private async Task ShowTrialDialogAsync(string text)
    {
        bool enterLicense = await new ConfirmDialog(text, Translator.T("demo_enter_license"), Translator.T("lic_buy"), Shop.OpenAsync)
            .ShowDialog<bool>(this);
        if (enterLicense)
            await new LicenseDialog().ShowDialog<bool>(this);
    }

    private string CurrentHelpTopic() => Vm.SelectedTabIndex switch
    {
        2 => HelpTopics.Inspector,
        1 => HelpTopics.Reading,
        _ => HelpTopics.Writing,
    };

    private void OnRecentFilesCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e) =>
        RebuildRecentMenu();

    private void OnLanguageChanged(object? sender, EventArgs e) =>
        RebuildRecentMenu();

    // ── Drag & drop ────────────────────────────────────────────────────────────

    private void InitDragDrop()
    {
        // Hooked on WorkspaceList, including already handled events, so the drag keeps
        // receiving pointer input while the pointer is captured by the list.
        // Escape is caught on the window in the tunnel phase.
        WorkspaceList!.AddHandler(InputElement.PointerMovedEvent, OnDragMoved,
            RoutingStrategies.Direct | RoutingStrategies.Bubble, handledEventsToo: true);
        WorkspaceList.AddHandler(InputElement.PointerReleasedEvent, OnDragReleased,
            RoutingStrategies.Direct | RoutingStrategies.Bubble, handledEventsToo: true);
        WorkspaceList.AddHandler(InputElement.PointerCaptureLostEvent,
            (_, _) => EndDrag(), RoutingStrategies.Direct | RoutingStrategies.Bubble, handledEventsToo: true);
        AddHandler(InputElement.KeyDownEvent, (_, e) =>
        {
            if (_dragItem is not null && e.Key == Key.Escape) { EndDrag(); e.Handled = true; }
        }, RoutingStrategies.Tunnel, handledEventsToo: false);
    }

    private void OnDragHandlePressed(object? sender, PointerPressedEventArgs e)
    {
        if (Vm.IsBusy || sender is not Control c || c.DataContext is not RecordItem item) return;
        if (!e.GetCurrentPoint(WorkspaceList).Properties.IsLeftButtonPressed) return;
        _dragItem = item;
        _dropIndex = -1;
        e.Pointer.Capture(WorkspaceList);   // events now flow here regardless of hover
        SetDragHighlight(item, true);
        e.Handled = true;                   // don't also select the row / start a text selection
    }

    private void OnDragMoved(object? sender, PointerEventArgs e)
    {
        if (_dragItem is null) return;
        AutoScroll(e.GetPosition(WorkspaceScroll).Y);
        UpdateDropIndicator(e.GetPosition(WorkspaceList).Y);
    }

    private void OnDragReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (_dragItem is null) return;
        var item = _dragItem;
        int target = _dropIndex;
        EndDrag();
        e.Pointer.Capture(null);
        if (target < 0) return;             // dropped in place — nothing to move
        int from = Vm.Workspace.Items.IndexOf(item);
        if (from < 0) return;
        // target is an insertion point 0..Count; converting to MoveTo's post-removal
        // index: after removing the item, slots strictly past it shift down by one.
        int to = target > from ? target - 1 : target;
        Vm.Workspace.MoveTo(item, to);
    }

    private void EndDrag()
    {
        if (_dragItem is null) return;
        SetDragHighlight(_dragItem, false);
        _dragItem = null;
        _dropIndex = -1;
        DropIndicator.IsVisible = false;
    }

    // Slot = insertion point 0..Count, chosen by which item's upper half the pointer is in.
    // Slots that would leave the dragged item where it is (its own slot or the one right
    // after it) hide the indicator and drop back in place.
    private void UpdateDropIndicator(double y)
    {
        var items = Vm.Workspace.Items;
        int from = _dragItem is null ? -1 : items.IndexOf(_dragItem);
        int target = items.Count;
        double lineY = 0;                                   // WorkspaceList coords
        for (int i = 0; i < items.Count; i++)
        {
            if (WorkspaceList.ContainerFromIndex(i) is not { } container) continue;
            if (container.TranslatePoint(new Point(0, 0), WorkspaceList) is not { } tl) continue;
            double h = container.Bounds.Height;
            if (y < tl.Y + h / 2) { target = i; lineY = tl.Y - ItemGap / 2; break; }
            lineY = tl.Y + h - ItemGap / 2;                 // near the bottom of item i (used
        }                                                   // when no earlier slot matched)
        if (target == from || target == from + 1)           // no-op slot
        {
            _dropIndex = -1;
            DropIndicator.IsVisible = false;
            return;
        }
        _dropIndex = target;
        DropIndicator.Margin = new Thickness(0, Math.Max(0, lineY - DropIndicator.Height / 2), ItemGap, 0);
        DropIndicator.IsVisible = true;
    }

    // Scrolls the workspace while the pointer is near the top or bottom edge of the
    // scroller; yInScroll is the position inside the scroller's viewport.
    private void AutoScroll(double yInScroll)
    {
        var o = WorkspaceScroll!.Offset;
        if (yInScroll < AutoScrollZone)
            WorkspaceScroll.Offset = o.WithY(Math.Max(0, o.Y - AutoScrollStep));
        else if (yInScroll > WorkspaceScroll.Bounds.Height - AutoScrollZone)
            WorkspaceScroll.Offset = o.WithY(o.Y + AutoScrollStep);
    }

    private void SetDragHighlight(RecordItem item, bool on)
    {
        if (WorkspaceList!.ContainerFromItem(item) is not { } container) return;
        if (container.GetVisualDescendants().OfType<Border>()
                .FirstOrDefault(b => b.Classes.Contains("item")) is { } card)
            card.Classes.Set("dragging", on);
    }

}
