using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace TERMinator.Windows.Controls;

/// <summary>
/// Semi-transparent drag visual for the multi-monitor picker, drawn by an
/// <see cref="Adorner"/> over the host window while the user drags a monitor tile.
/// </summary>
public class DragAdorner : Adorner
{
    private readonly VisualBrush _brush;
    private readonly Size _size;
    private Point _offset;

    public DragAdorner(UIElement adornedElement, UIElement draggedElement, Point startOffset)
        : base(adornedElement)
    {
        // Size is captured once, so the preview keeps the tile's size at drag start.
        _size = new Size(draggedElement.RenderSize.Width, draggedElement.RenderSize.Height);
        _brush = new VisualBrush(draggedElement) { Opacity = 0.7, Stretch = Stretch.None };
        _offset = startOffset;
        // Without this the preview under the pointer would take drop and mouse events.
        IsHitTestVisible = false;
    }

    public void UpdatePosition(Point position)
    {
        _offset = position;
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        // The position is the preview's centre: a 120×80 tile at (300,200) draws from (240,160).
        var rect = new Rect(
            _offset.X - _size.Width / 2,
            _offset.Y - _size.Height / 2,
            _size.Width,
            _size.Height);
        drawingContext.DrawRectangle(_brush, null, rect);
    }
}
