/*
 * Fills or draws a rounded rectangle by building a closed path in RoundedPath, using it once and
 * disposing it. The radius is each corner arc's bounding size, so Size(10, 10) gives corners that
 * curve over 5 pixels.
 */
using System.Drawing.Drawing2D;

namespace System.Drawing;

/// <summary>
/// Graphics.FillRoundedRectangle and DrawRoundedRectangle came with .NET 9; Mono's net48 lacks them.
/// Each corner is an arc of the given size.
/// </summary>
internal static class GraphicsCompat
{
    public static void FillRoundedRectangle(this Graphics graphics, Brush brush, Rectangle rect, Size radius)
    {
        using var path = RoundedPath(rect, radius);
        graphics.FillPath(brush, path);
    }

    public static void DrawRoundedRectangle(this Graphics graphics, Pen pen, Rectangle rect, Size radius)
    {
        using var path = RoundedPath(rect, radius);
        graphics.DrawPath(pen, path);
    }

    private static GraphicsPath RoundedPath(Rectangle rect, Size radius)
    {
        // The arc size is clamped to the rectangle. A zero or negative size in either direction
        // falls back to a plain rectangle.
        var width = Math.Min(radius.Width, rect.Width);
        var height = Math.Min(radius.Height, rect.Height);
        var path = new GraphicsPath();
        if (width <= 0 || height <= 0)
        {
            path.AddRectangle(rect);
            return path;
        }
        // The corners go clockwise from the top-left, starting at 180, 270, 0 and 90 degrees.
        // AddArc joins each arc to the previous one with a straight edge.
        path.AddArc(rect.Left, rect.Top, width, height, 180, 90);
        path.AddArc(rect.Right - width, rect.Top, width, height, 270, 90);
        path.AddArc(rect.Right - width, rect.Bottom - height, width, height, 0, 90);
        path.AddArc(rect.Left, rect.Bottom - height, width, height, 90, 90);
        path.CloseFigure();
        return path;
    }
}
