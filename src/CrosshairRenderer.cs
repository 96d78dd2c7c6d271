/*
 * Turns a crosshair slot into a square, premultiplied bitmap, either from the slot's decoded PNG
 * or by drawing its vector design. Image decodes each PNG string once and caches it. Extent and
 * NaturalSize work out a pixel size big enough for the whole crosshair. Render centers the
 * crosshair at floor(size/2) and scales it by zoom. Preview only picks a zoom that fits a
 * thumbnail and then calls Render, so thumbnails and full-size output share one drawing path.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Drawing = System.Drawing;

namespace MKCrosshair;

public static class CrosshairRenderer
{
    /// <summary>
    /// Keyed by the PNG string itself. It is emptied completely when it already holds more than 64
    /// entries before an insert, so it never exceeds 65.
    /// </summary>
    static readonly Dictionary<string, BitmapSource> PngCache = new();

    /// <summary>Decode a slot's image once and reuse it (decoding happens for the UI and overlay alike).</summary>
    public static BitmapSource Image(Slot s)
    {
        if (!PngCache.TryGetValue(s.Png, out var bmp))
        {
            bmp = ProfileFormat.DecodePng(s.Png);
            if (PngCache.Count > 64) PngCache.Clear();
            PngCache[s.Png] = bmp;
        }
        return bmp;
    }

    /// <summary>Half the size (px) of the design, used to choose the natural image size.</summary>
    public static double Extent(Design d)
    {
        // Starting at 1 gives an empty design a minimal size. For example, Gap 3 and Length 5 give
        // 8, rotation raises that to 11.36, and an outline of 1 makes it 12.36.
        double e = 1;
        if (d.Lines && d.Length > 0) e = Math.Max(e, d.Gap + d.Length);
        if (d.Circle) e = Math.Max(e, d.CircleRadius + d.CircleThickness / 2);
        if (d.Dot) e = Math.Max(e, d.DotSize / 2);
        if (d.Rotation != 0) e *= 1.42; // rotated corners reach further
        return e + (d.Outline ? d.OutlineThickness : 0);
    }

    public static int NaturalSize(Slot s)
    {
        if (s.IsImage && s.Png != null)
        {
            var bmp = Image(s);
            return Even(Math.Max(bmp.PixelWidth, bmp.PixelHeight));
        }
        // Extent 12.36 rounds up to 13, doubled is 26, plus a 4 px margin is 30, which is already
        // even.
        return Even((int)Math.Ceiling(Extent(s.Design ?? new Design()))*2 + 4);
    }

    static int Even(int n) => n % 2 == 0 ? n : n + 1;

    /// <summary>Renders the crosshair into an exactly size×size premultiplied bitmap,
    /// centered and scaled by zoom. This single routine backs the
    /// overlay and the previews, so what you see is what you get.</summary>
    public static BitmapSource Render(Slot s, int size, double zoom = 1)
    {
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            // Flooring puts the center on a whole pixel: size 30 gives 15, size 31 gives 15.
            double c = Math.Floor(size / 2.0);
            if (s.IsImage && s.Png != null)
            {
                var img = Image(s);
                double w = img.PixelWidth * zoom, h = img.PixelHeight * zoom;
                // Nearest-neighbor keeps the image pixel-exact at zoom 1; Fant smooths scaled
                // thumbnails.
                RenderOptions.SetBitmapScalingMode(visual, zoom == 1 ? BitmapScalingMode.NearestNeighbor : BitmapScalingMode.Fant);
                dc.DrawImage(img, new Rect(Math.Round(c - w / 2), Math.Round(c - h / 2), w, h));
            }
            else
            {
                var design = s.Design ?? new Design();
                var group = new DrawingGroup();
                using (var gdc = group.Open()) Draw(gdc, design);
                // The design is drawn around (0,0), so it rotates about the crosshair's center,
                // then scales, then moves to the bitmap center.
                group.Transform = new TransformGroup
                {
                    Children =
                    {
                        new RotateTransform(design.Rotation),
                        new ScaleTransform(zoom, zoom),
                        new TranslateTransform(c, c),
                    },
                };
                group.Opacity = design.Opacity;
                // Aliased edges are used only for unrotated, bar-only designs, keeping the
                // rectangles crisp; circles, dots and rotation keep antialiasing.
                RenderOptions.SetEdgeMode(visual, design.Rotation == 0 && !design.Circle && !design.Dot ? EdgeMode.Aliased : EdgeMode.Unspecified);
                dc.DrawDrawing(group);
            }
        }
        var bmp = new RenderTargetBitmap(size, size, 96, 96, PixelFormats.Pbgra32);
        bmp.Render(visual);
        bmp.Freeze();
        return bmp;
    }

    // Drawn as the outline first, then the color on top.
    static void Draw(DrawingContext dc, Design d)
    {
        var brush = new SolidColorBrush(Hex.ToColor(d.Color));
        brush.Freeze();
        if (d.Outline)
        {
            var o = new SolidColorBrush(Hex.ToColor(d.OutlineColor));
            o.Freeze();
            Shapes(dc, d, o, d.OutlineThickness);
        }
        Shapes(dc, d, brush, 0);
    }

    static void Shapes(DrawingContext dc, Design d, Brush brush, double grow)
    {
        double t = d.Thickness;
        // Thickness 3 gives -1, spanning -1..2; thickness 2 gives -1, spanning -1..1.
        double o = -Math.Floor(t / 2);
        if (d.Lines && d.Length > 0)
        {
            Rect(dc, brush, d.Gap, o, d.Length, t, grow);
            Rect(dc, brush, -d.Gap - d.Length, o, d.Length, t, grow);
            Rect(dc, brush, o, d.Gap, t, d.Length, grow);
            // TStyle leaves out the bar at negative y, which is the top arm because WPF's y axis
            // points down.
            if (!d.TStyle) Rect(dc, brush, o, -d.Gap - d.Length, t, d.Length, grow);
        }
        if (d.Circle)
        {
            // The pen is widened by grow on both sides, matching how Rect enlarges the bars.
            var pen = new Pen(brush, d.CircleThickness + grow * 2);
            pen.Freeze();
            dc.DrawEllipse(null, pen, new Point(0, 0), d.CircleRadius, d.CircleRadius);
        }
        if (d.Dot)
        {
            double r = d.DotSize / 2 + grow;
            dc.DrawEllipse(brush, null, new Point(0, 0), r, r);
        }
    }

    static void Rect(DrawingContext dc, Brush b, double x, double y, double w, double h, double grow)
    {
        dc.DrawRectangle(b, null, new Rect(x - grow, y - grow, w + grow * 2, h + grow * 2));
    }

    /// <summary>The thumbnail renderer: the whole crosshair shrunk to fit a small box.</summary>
    public static BitmapSource Preview(Slot s, int size)
    {
        double zoom;
        if (s.IsImage && s.Png != null)
        {
            var bmp = Image(s);
            // Capped at 4×; a large image can still get a zoom below 1.
            zoom = Math.Min(4.0, Math.Min((double)size / bmp.PixelWidth, (double)size / bmp.PixelHeight));
        }
        else
        {
            // Aims for the design to span about 84% of the box. Size 48 with extent 8 gives 2.52,
            // clamped to 1..5.
            zoom = Math.Max(1.0, Math.Min(5.0, size * 0.42 / Extent(s.Design ?? new Design())));
        }
        return Render(s, size, zoom);
    }
}
