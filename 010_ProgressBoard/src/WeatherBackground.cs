/*
 * Turns a free-text weather string into a soft background for the forecast area. KindOf sorts the
 * text into one Kind by checking marker characters in a fixed order. BrushOf maps that Kind to a
 * frozen top-to-bottom gradient, and PatternOf maps it to a frozen tiled overlay. Both return null
 * for None, so the caller paints nothing for empty or unrecognised text.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace ProgressBoard;

/// <summary>
/// 天気予報欄の淡い背景と模様 / Soft weather shading and pattern for the forecast area.
/// </summary>
public static class WeatherBackground
{
    public enum Kind { None, Sunny, PartlyCloudy, Cloudy, Rain, Storm, Snow }

    /// <summary>文字列から種類を決める（分かりにくい文字は「なし」=陰影なし） / Classify: unknown → None.</summary>
    public static Kind KindOf(string? weather)
    {
        // Null becomes "", so one length check covers both null and empty input.
        var w = weather ?? "";
        if (w.Length == 0 || w.Contains("天気―")) return Kind.None;
        // The order of checks is the precedence: text with both 雷 and 雨 is Storm, and text with
        // both 雪 and 雨 is Snow.
        if (w.Contains("雷")) return Kind.Storm;
        if (w.Contains("雪")) return Kind.Snow;
        if (w.Contains("雨")) return Kind.Rain;
        // This runs before the cloudy and sunny checks, so "晴れ時々くもり" matches 時々 and becomes
        // PartlyCloudy, not Cloudy or Sunny.
        if (w.Contains("時々") || w.Contains("晴れ時")) return Kind.PartlyCloudy;
        if (w.Contains("くもり") || w.Contains("曇") || w.Contains("霧")) return Kind.Cloudy;
        if (w.Contains("晴")) return Kind.Sunny;
        return Kind.None;
    }

    /// <summary>天気なしは陰影なし / No weather → no brush.</summary>
    public static Brush? BrushOf(string? weather)
    {
        // Kind.None, and anything the switch does not list, falls to null, so no brush is painted.
        return KindOf(weather) switch
        {
            Kind.Sunny => Gradient("#FFFDF3D6", "#FFFFFBEE"),
            Kind.PartlyCloudy => Gradient("#FFFBF3DE", "#FFEEF1F5"),
            Kind.Cloudy => Gradient("#FFE6E9EE", "#FFF3F5F8"),
            Kind.Rain => Gradient("#FFD6E2EC", "#FFE8EFF5"),
            Kind.Storm => Gradient("#FFC9D3DE", "#FFDDE4EC"),
            Kind.Snow => Gradient("#FFEAF2F9", "#FFF8FBFE"),
            _ => null,
        };
    }

    private static LinearGradientBrush Gradient(string top, string bottom)
    {
        // An angle of 90 runs the gradient downward, so the first colour is at the top and the
        // second at the bottom.
        var g = new LinearGradientBrush(
            (Color)ColorConverter.ConvertFromString(top)!,
            (Color)ColorConverter.ConvertFromString(bottom)!, 90);
        // Freezing makes the brush immutable, so the one instance can be returned and shared
        // without being changed later.
        g.Freeze();
        return g;
    }

    /// <summary>雨・雪の表情（ごく淡い） / The soft precipitation pattern.</summary>
    private static Drawing Rain(Color ink)
    {
        var pen = new Pen(new SolidColorBrush(ink), 1.0);
        var streaks = new GeometryGroup();
        // Two short slanted streaks at offsets within the 18×18 tile keep the tiled rain from
        // lining up in a grid.
        streaks.Children.Add(new LineGeometry(new Point(4, 0), new Point(1, 7)));
        streaks.Children.Add(new LineGeometry(new Point(14, 9), new Point(11, 16)));
        return new GeometryDrawing(null, pen, streaks);
    }

    private static Drawing Snow()
    {
        // Alpha 0x88 keeps the snow dots half-transparent over the gradient.
        var fill = new SolidColorBrush(Color.FromArgb(0x88, 0xB8, 0xC8, 0xDA));
        var dots = new GeometryGroup();
        dots.Children.Add(new EllipseGeometry(new Point(4, 4), 1.4, 1.4));
        dots.Children.Add(new EllipseGeometry(new Point(13, 12), 1.2, 1.2));
        return new GeometryDrawing(fill, null, dots);
    }

    /// <summary>天気から表情を選ぶ。雨・雪だけ、ごく淡く / Pattern for the weather, or null.</summary>
    public static Brush? PatternOf(string? weather)
    {
        // Only Rain, Storm and Snow get an overlay. Storm reuses the rain streaks with a darker,
        // more opaque ink (alpha 0x70 against 0x55).
        var d = KindOf(weather) switch
        {
            Kind.Rain => Rain(Color.FromArgb(0x55, 0x6F, 0x8F, 0xAF)),
            Kind.Storm => Rain(Color.FromArgb(0x70, 0x5A, 0x6E, 0x86)),
            Kind.Snow => Snow(),
            _ => null,
        };
        if (d is null) return null;
        var tile = new DrawingGroup();
        // The transparent 18×18 rectangle makes the drawing cover the full tile, not just the
        // bounds of the streaks or dots.
        tile.Children.Add(new GeometryDrawing(Brushes.Transparent, null,
            new RectangleGeometry(new Rect(0, 0, 18, 18))));
        tile.Children.Add(d);
        // Absolute 18-pixel viewport and viewbox repeat the tile at a fixed size, whatever the
        // size of the area being filled.
        var brush = new DrawingBrush(tile)
        {
            TileMode = TileMode.Tile,
            Viewport = new Rect(0, 0, 18, 18), ViewportUnits = BrushMappingMode.Absolute,
            Viewbox = new Rect(0, 0, 18, 18), ViewboxUnits = BrushMappingMode.Absolute,
        };
        brush.Freeze();
        return brush;
    }
}
