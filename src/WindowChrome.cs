/*
 * Adds mouse resizing to a borderless window. Its content is moved into a Grid together with eight
 * transparent hot zones (four edge strips and four corner squares) and an outline overlay.
 * Pressing the left button on a zone starts the platform resize drag for that edge or corner. Call
 * this once after the content is loaded, because a second call would wrap the Grid again and add
 * another set of zones.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace IxteBex;

/// <summary>
/// Невидимые уголки/рёбра у краёв окна без рамки: тащишь — ресайз.
/// </summary>
public static class WindowChrome
{
    /// <summary>
    /// Edge strips are 6 px thick, and corner zones are 12 px squares. Each strip is inset by
    /// Corner at both ends so it does not overlap the corner zones.
    /// </summary>
    private const int Edge = 6;
    private const int Corner = 12;

    public static void EnableResize(Window window)
    {
        // Does nothing when Content is not a Control, such as null or a plain string.
        if (window.Content is not Control content) return;

        window.Opacity = 1;
        window.TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent };

        var host = new Grid();
        // The content must be detached first, because a control can have only one parent; adding
        // it to the Grid while it still belongs to the window would throw.
        window.Content = null;
        host.Children.Add(content);

        Add(window, host, WindowEdge.North, StandardCursorType.SizeNorthSouth,
            HorizontalAlignment.Stretch, VerticalAlignment.Top, 0, Edge, new Thickness(Corner, 0, Corner, 0));
        Add(window, host, WindowEdge.South, StandardCursorType.SizeNorthSouth,
            HorizontalAlignment.Stretch, VerticalAlignment.Bottom, 0, Edge, new Thickness(Corner, 0, Corner, 0));
        Add(window, host, WindowEdge.West, StandardCursorType.SizeWestEast,
            HorizontalAlignment.Left, VerticalAlignment.Stretch, Edge, 0, new Thickness(0, Corner, 0, Corner));
        Add(window, host, WindowEdge.East, StandardCursorType.SizeWestEast,
            HorizontalAlignment.Right, VerticalAlignment.Stretch, Edge, 0, new Thickness(0, Corner, 0, Corner));

        Add(window, host, WindowEdge.NorthWest, StandardCursorType.TopLeftCorner,
            HorizontalAlignment.Left, VerticalAlignment.Top, Corner, Corner, default);
        Add(window, host, WindowEdge.NorthEast, StandardCursorType.TopRightCorner,
            HorizontalAlignment.Right, VerticalAlignment.Top, Corner, Corner, default);
        Add(window, host, WindowEdge.SouthWest, StandardCursorType.BottomLeftCorner,
            HorizontalAlignment.Left, VerticalAlignment.Bottom, Corner, Corner, default);
        Add(window, host, WindowEdge.SouthEast, StandardCursorType.BottomRightCorner,
            HorizontalAlignment.Right, VerticalAlignment.Bottom, Corner, Corner, default);

        // Added last so it draws above everything else. IsHitTestVisible false lets clicks pass
        // through it to the content and the hot zones.
        host.Children.Add(new Border
        {
            Classes = { "window-outline" },
            IsHitTestVisible = false,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch
        });

        window.Content = host;
    }

    private static void Add(Window window, Grid root, WindowEdge edge, StandardCursorType cursor,
        HorizontalAlignment h, VerticalAlignment v, double width, double height, Thickness margin)
    {
        // The background is Transparent rather than null so that the empty border still receives
        // pointer hits.
        Border hot = new()
        {
            Background = Brushes.Transparent,
            Cursor = new Cursor(cursor),
            HorizontalAlignment = h,
            VerticalAlignment = v,
            Margin = margin
        };
        // A size of 0 leaves that axis stretched, so an edge strip spans the window and keeps only
        // its thickness fixed.
        if (width > 0) hot.Width = width;
        if (height > 0) hot.Height = height;

        hot.PointerPressed += (_, e) =>
        {
            if (!e.GetCurrentPoint(window).Properties.IsLeftButtonPressed) return;
            window.BeginResizeDrag(edge, e);
        };
        // Zones are added after the content in the same Grid cell, so they sit on top of it and
        // take pointer input near the edges.
        root.Children.Add(hot);
    }
}
