/*
 * Builds a custom 48×48 hand-shaped cursor once, caches it, and assigns it to a control tree.
 * ApplyHighVisibilityArrow gets or creates the cached cursor, then walks every descendant control.
 * It also hooks ControlAdded, so controls added later receive the cursor too. Drawing is done with
 * GDI+, and the bitmaps are turned into a native cursor through user32, with the GDI handles
 * released afterward.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace WorshipMaker;

internal static class AppCursors
{
    /// <summary>
    /// Created on first request and reused afterward, so every control shares one Cursor instance.
    /// </summary>
    private static Cursor? _highVisibilityArrow;

    public static void ApplyHighVisibilityArrow(Control root)
    {
        var cursor = GetHighVisibilityArrow();
        if (cursor is null) return;
        ApplyCursor(root, cursor);
    }

    private static Cursor? GetHighVisibilityArrow()
    {
        if (_highVisibilityArrow is not null) return _highVisibilityArrow;
        _highVisibilityArrow = CreateHighVisibilityHandCursor();
        return _highVisibilityArrow;
    }

    private static Cursor CreateHighVisibilityHandCursor()
    {
        // 32-bit ARGB lets the anti-aliased edges keep partial transparency in the color bitmap.
        using var bitmap = new Bitmap(48, 48, PixelFormat.Format32bppArgb);
        using var surface = Graphics.FromImage(bitmap);
        surface.SmoothingMode = SmoothingMode.AntiAlias;
        surface.Clear(Color.Transparent);

        using var fill = new SolidBrush(Color.White);
        using var outline = new Pen(Color.Black, 5f) { LineJoin = LineJoin.Round };
        using var detail = new Pen(Color.Black, 2f) { LineJoin = LineJoin.Round };
        using var path = BuildHandPath();

        // Stroking the 5px outline before filling lets the fill cover the stroke's inner half,
        // which leaves a black border outside the white hand. The thin detail pass then redraws a
        // crisp edge.
        surface.DrawPath(outline, path);
        surface.FillPath(fill, path);
        surface.DrawPath(detail, path);
        surface.DrawLine(detail, 23, 23, 23, 35);
        surface.DrawLine(detail, 30, 25, 30, 36);
        surface.DrawLine(detail, 36, 29, 36, 38);

        using var transparentMask = new Bitmap(48, 48);
        // Each GetHbitmap call creates a GDI handle that the caller owns, hence the DeleteObject
        // calls in finally.
        var colorBitmap = bitmap.GetHbitmap(Color.FromArgb(0));
        var maskBitmap = transparentMask.GetHbitmap();
        try
        {
            var iconInfo = new IconInfo
            {
                IsIcon = false,
                HotspotX = 19,
                HotspotY = 4,
                MaskBitmap = maskBitmap,
                ColorBitmap = colorBitmap,
            };
            var handle = CreateIconIndirect(ref iconInfo);
            // CreateIconIndirect copies the bitmaps, so deleting them afterward is fine. A zero
            // handle falls back to the stock hand cursor.
            return handle == IntPtr.Zero ? Cursors.Hand : new Cursor(handle);
        }
        finally
        {
            DeleteObject(colorBitmap);
            DeleteObject(maskBitmap);
        }
    }

    private static GraphicsPath BuildHandPath()
    {
        var path = new GraphicsPath(FillMode.Winding);
        PointF[] points =
        [
            new PointF(19f, 4f),
            new PointF(23f, 4f),
            new PointF(25f, 6f),
            new PointF(25f, 21f),
            new PointF(29f, 20f),
            new PointF(32f, 22f),
            new PointF(35f, 22f),
            new PointF(38f, 25f),
            new PointF(41f, 26f),
            new PointF(43f, 30f),
            new PointF(43f, 36f),
            new PointF(39f, 44f),
            new PointF(24f, 44f),
            new PointF(17f, 41f),
            new PointF(6f, 31f),
            new PointF(5f, 28f),
            new PointF(8f, 25f),
            new PointF(12f, 25f),
            new PointF(17f, 30f),
            new PointF(17f, 7f),
        ];
        path.AddPolygon(points);
        return path;
    }

    private static void ApplyCursor(Control control, Cursor cursor)
    {
        // Controls rejected by the filter keep their existing cursor but are still recursed into.
        if (ShouldUseHighVisibilityArrow(control))
            control.Cursor = cursor;

        foreach (Control child in control.Controls)
            ApplyCursor(child, cursor);

        // This catches children added after the initial walk.
        control.ControlAdded += (_, e) =>
        {
            if (e.Control is not null)
                ApplyCursor(e.Control, cursor);
        };
    }

    private static bool ShouldUseHighVisibilityArrow(Control control)
    {
        // Text-entry controls are excluded.
        return control is not TextBoxBase
            && control is not ComboBox
            && control is not NumericUpDown;
    }

    /// <summary>
    /// Field order mirrors the native ICONINFO layout. IsIcon false makes the system treat the
    /// result as a cursor and honor the hotspot.
    /// </summary>
    private struct IconInfo
    {
        [MarshalAs(UnmanagedType.Bool)]
        public bool IsIcon;
        public int HotspotX;
        public int HotspotY;
        public IntPtr MaskBitmap;
        public IntPtr ColorBitmap;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr CreateIconIndirect(ref IconInfo iconInfo);

    [DllImport("gdi32.dll", SetLastError = true)]
    private static extern bool DeleteObject(IntPtr hObject);
}
