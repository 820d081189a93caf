/*
 * Lets the user view saved connections in one of four layouts and reorder them by dragging one
 * entry onto another. A left press records the start point and the entry under the pointer. A move
 * of more than five pixels starts a move drag carrying that entry under the "SavedConnection"
 * format. A drop finds the entry under the pointer and asks the view model to move the dragged
 * entry to that entry's index. ViewMode changes from the view model swap the item template and
 * items panel.
 */
using System;
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.VisualTree;
using TERMinator.Linux.Models;
using TERMinator.Linux.ViewModels;

namespace TERMinator.Linux.Views;

/// <summary>
/// Phonebook screen: shows saved connections as tiles or a list and supports drag-to-reorder.
/// </summary>
public partial class PhonebookView : UserControl
{
    /// <summary>
    /// Window-relative position of the last left press, compared with later moves to decide when a
    /// drag starts.
    /// </summary>
    private Point _dragStartPoint;
    /// <summary>
    /// While this is null no drag can start; it is cleared when each drag ends.
    /// </summary>
    private SavedConnection? _draggedItem;
    /// <summary>
    /// Kept so the dimmed container's opacity can be restored after the drag.
    /// </summary>
    private ListBoxItem? _draggedContainer;

    public PhonebookView()
    {
        InitializeComponent();
        AttachedToVisualTree += PhonebookView_AttachedToVisualTree;
        TileList.DoubleTapped += TileList_DoubleTapped;
        // Registered with handledEventsToo so the press is still seen after the list marks it
        // handled for selection.
        TileList.AddHandler(PointerPressedEvent, TileList_PointerPressed, handledEventsToo: true);
        TileList.PointerMoved += TileList_PointerMoved;
        // Direct plus Bubble routing lets drag events raised on item content reach this handler.
        TileList.AddHandler(DragDrop.DragOverEvent, TileList_DragOver, Avalonia.Interactivity.RoutingStrategies.Direct | Avalonia.Interactivity.RoutingStrategies.Bubble);
        TileList.AddHandler(DragDrop.DropEvent, TileList_Drop, Avalonia.Interactivity.RoutingStrategies.Direct | Avalonia.Interactivity.RoutingStrategies.Bubble);
        DragDrop.SetAllowDrop(TileList, true);
    }

    private void PhonebookView_AttachedToVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
    {
        // Subscribing here means the first view mode is applied once the view is in the tree with
        // its view model; the view is kept and shown again, so it subscribes once.
        if (DataContext is PhonebookViewModel vm)
        {
            // Removing before adding leaves exactly one handler however often the view is
            // attached.
            vm.PropertyChanged -= ViewModel_PropertyChanged;
            vm.PropertyChanged += ViewModel_PropertyChanged;
            ApplyViewMode(vm.ViewMode);
        }
    }

    private void ViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == "ViewMode" && sender is PhonebookViewModel vm)
        {
            ApplyViewMode(vm.ViewMode);
        }
    }

    /// <summary>
    /// Swaps the item template and items panel for the given view mode
    /// (0 = list, 1 = medium tiles, 2 = large tiles, 3 = small tiles).
    /// </summary>
    private void ApplyViewMode(int mode)
    {
        // Any value other than 0, 2 or 3, including out-of-range ones, falls back to medium tiles.
        string key = mode switch
        {
            0 => "ListTemplate",
            2 => "LargeTileTemplate",
            3 => "SmallTileTemplate",
            _ => "MediumTileTemplate"
        };

        // If the key is missing or is not a data template, the old template stays, but the panel
        // below still changes.
        if (Resources.TryGetResource(key, null, out var resource) && resource is IDataTemplate template)
        {
            TileList.ItemTemplate = template;
        }

        if (mode == 0)
        {
            TileList.ItemsPanel = new FuncTemplate<Panel>(() => new StackPanel());
        }
        else
        {
            TileList.ItemsPanel = new FuncTemplate<Panel>(() => new WrapPanel { Orientation = Orientation.Horizontal });
        }

        TileList.Classes.Set("list-mode", mode == 0);
    }

    private void TileList_DoubleTapped(object? sender, TappedEventArgs e)
    {
        if (DataContext is PhonebookViewModel vm && vm.SelectedConnection != null)
        {
            vm.EditConnectionCommand.Execute(null);
        }
    }

    private void TileList_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (e.GetCurrentPoint(null).Properties.IsLeftButtonPressed)
        {
            _dragStartPoint = e.GetPosition(null);
            // A press on empty space gives (null, null), so moving afterwards starts no drag.
            var (item, container) = GetItemAtPointerEvent(e);
            _draggedItem = item;
            _draggedContainer = container;
        }
    }

    private async void TileList_PointerMoved(object? sender, PointerEventArgs e)
    {
        if (!e.GetCurrentPoint(null).Properties.IsLeftButtonPressed || _draggedItem == null)
        {
            return;
        }

        var position = e.GetPosition(null);
        var delta = _dragStartPoint - position;
        // Either axis past 5 pixels starts the drag; from (100,100) to (104,107) the Y delta is 7,
        // so it starts.
        if (Math.Abs(delta.X) > 5 || Math.Abs(delta.Y) > 5)
        {
            if (_draggedContainer != null)
            {
                _draggedContainer.Opacity = 0.3;
            }

            var data = new DataObject();
            data.Set("SavedConnection", _draggedItem);
            try
            {
                // Awaiting keeps the item dimmed for the whole drag; the finally block restores it
                // and clears the state even if the drag throws.
                await DragDrop.DoDragDrop(e, data, DragDropEffects.Move);
            }
            finally
            {
                if (_draggedContainer != null)
                {
                    _draggedContainer.Opacity = 1.0;
                }
                _draggedItem = null;
                _draggedContainer = null;
            }
        }
    }

    private void TileList_DragOver(object? sender, DragEventArgs e)
    {
        // Only payloads with the "SavedConnection" format get the move cursor; all others show no
        // drop.
        e.DragEffects = e.Data.Contains("SavedConnection") ? DragDropEffects.Move : DragDropEffects.None;
        e.Handled = true;
    }

    private void TileList_Drop(object? sender, DragEventArgs e)
    {
        if (DataContext is not PhonebookViewModel vm)
        {
            return;
        }
        if (!e.Data.Contains("SavedConnection"))
        {
            return;
        }
        if (e.Data.Get("SavedConnection") is not SavedConnection dragged)
        {
            return;
        }

        var target = GetItemAtDragPoint(e);
        // Dropping on empty space or on the dragged entry itself changes nothing.
        if (target == null || target.Id == dragged.Id)
        {
            return;
        }

        int targetIndex = -1;
        // The view model moves by index, so the target's current position is found by matching Id.
        for (int i = 0; i < vm.Connections.Count; i++)
        {
            if (vm.Connections[i].Id == target.Id)
            {
                targetIndex = i;
                break;
            }
        }

        if (targetIndex >= 0)
        {
            // Dropping the entry at index 4 onto the one at index 1 calls MoveConnectionTo(id, 1).
            vm.MoveConnectionTo(dragged.Id, targetIndex);
        }
    }

    private (SavedConnection?, ListBoxItem?) GetItemAtPointerEvent(PointerPressedEventArgs e)
    {
        // Walks up from the event source to the first ListBoxItem; a DataContext that is not a
        // SavedConnection yields a null item.
        for (var visual = e.Source as Visual; visual != null; visual = visual.GetVisualParent())
        {
            if (visual is ListBoxItem item)
            {
                return (item.DataContext as SavedConnection, item);
            }
        }
        return (null, null);
    }

    private SavedConnection? GetItemAtDragPoint(DragEventArgs e)
    {
        for (var visual = e.Source as Visual; visual != null; visual = visual.GetVisualParent())
        {
            if (visual is ListBoxItem item)
            {
                return item.DataContext as SavedConnection;
            }
        }
        return null;
    }
}
