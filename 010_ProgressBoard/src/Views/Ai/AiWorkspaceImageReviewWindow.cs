/*
 * Shows one image at a time from a list of absolute file paths, with previous and next navigation,
 * and lets the user drag a rectangle over the image to save just that region as a new image
 * through a callback supplied by the caller. The constructor builds the layout and calls
 * ShowImage, which resets the loaded bitmap, the selection and the save button before loading the
 * current path. A drag runs from BeginSelection through MoveSelection to EndSelection, which
 * clamps the rectangle to the bitmap and stores it. SaveCrop then crops that rectangle and hands
 * it on, and the class itself never writes to the source file.
 */
namespace ProgressBoard.Views.Ai;

using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

public sealed class AiWorkspaceImageReviewWindow : Window
{
    private readonly IReadOnlyList<string> paths;
    /// <summary>
    /// Receives the cropped bitmap and a base name made of the source file name without its
    /// extension plus a suffix.
    /// </summary>
    private readonly Action<BitmapSource, string> saveSelection;
    private readonly Button previous;
    private readonly Button next;
    private readonly Button save;
    /// <summary>
    /// Null when no image is loaded or loading failed, and every mouse handler and SaveCrop check
    /// it before doing anything.
    /// </summary>
    private BitmapSource? source;
    private int index;
    private Point start;
    private Rectangle? box;
    /// <summary>
    /// Int32Rect.Empty means there is nothing to save, and ShowImage and a too-small drag both
    /// reset it to that.
    /// </summary>
    private Int32Rect selection;
    private readonly Image image = new() { Stretch = Stretch.Fill };
    private readonly Canvas canvas = new() { Background = Brushes.Black };
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(8, 4, 8, 4) };

    public AiWorkspaceImageReviewWindow(IReadOnlyList<string> paths, int initialIndex, Action<BitmapSource, string> saveSelection)
    {
        this.paths = paths ?? throw new ArgumentNullException(nameof(paths));
        this.saveSelection = saveSelection ?? throw new ArgumentNullException(nameof(saveSelection));
        // Keeps the start index inside the list: 5 with three paths becomes 2, and -1 becomes 0.
        // An empty list gives Math.Max(0, -1) = 0, and ShowImage returns before it indexes.
        index = Math.Clamp(initialIndex, 0, Math.Max(0, paths.Count - 1));
        Title = "AIワークスペース｜画像を大きく見る";
        Width = 1200; Height = 860; MinWidth = 760; MinHeight = 540;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var root = new DockPanel { Margin = new Thickness(12) };
        var nav = new DockPanel { LastChildFill = false };
        previous = ButtonOf("前の画像", "AIWS-SHOT-PREV", () => Move(-1));
        next = ButtonOf("次の画像", "AIWS-SHOT-NEXT", () => Move(1));
        var close = ButtonOf("閉じる", "AIWS-SHOT-CLOSE", Close);
        // The nav panel has LastChildFill false, so the close button docks right and previous and
        // next sit in order on the left.
        DockPanel.SetDock(close, Dock.Right); nav.Children.Add(close); nav.Children.Add(previous); nav.Children.Add(next);
        DockPanel.SetDock(nav, Dock.Top); root.Children.Add(nav);
        var tools = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
        save = ButtonOf("選んだ範囲を新規保存", "AIWS-SHOT-SAVE-CROP", SaveCrop); save.IsEnabled = false;
        DockPanel.SetDock(save, Dock.Right); tools.Children.Add(save); tools.Children.Add(status);
        DockPanel.SetDock(tools, Dock.Bottom); root.Children.Add(tools);
        canvas.Children.Add(image); canvas.MouseLeftButtonDown += BeginSelection; canvas.MouseMove += MoveSelection; canvas.MouseLeftButtonUp += EndSelection;
        var viewer = new ScrollViewer { Content = canvas, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        root.Children.Add(viewer); Content = root; ShowImage();
    }
    private static Button ButtonOf(string text, string id, Action action)
    {
        var b = new Button { Content = text, Margin = new Thickness(0,0,8,0), Padding = new Thickness(10,5,10,5) };
        System.Windows.Automation.AutomationProperties.SetAutomationId(b, id); b.Click += (_, _) => action(); return b;
    }
    /// <summary>
    /// Clamping means a step past either end reloads the same image, which also clears any
    /// selection.
    /// </summary>
    private void Move(int delta) { if (paths.Count == 0) return; index = Math.Clamp(index + delta, 0, paths.Count - 1); ShowImage(); }
    private void ShowImage()
    {
        source = null; selection = Int32Rect.Empty; save.IsEnabled = false;
        // Clearing the canvas removes any drawn selection rectangle, and the image is added back
        // as its first child.
        canvas.Children.Clear(); canvas.Children.Add(image);
        if (paths.Count == 0) { status.Text = "保存済みの画像はありません。"; previous.IsEnabled = next.IsEnabled = false; return; }
        var path = paths[index];
        try
        {
            // OnLoad decodes the whole file during EndInit, and Freeze makes the bitmap read-only.
            // A relative path makes the Uri constructor throw, which the catch below handles.
            var bitmap = new BitmapImage(); bitmap.BeginInit(); bitmap.CacheOption = BitmapCacheOption.OnLoad; bitmap.UriSource = new Uri(path, UriKind.Absolute); bitmap.EndInit(); bitmap.Freeze(); source = bitmap;
            // Sizing the image and canvas to the pixel size, with Stretch.Fill, makes canvas
            // coordinates equal source pixels, which the crop math relies on.
            image.Source = source; image.Width = source.PixelWidth; image.Height = source.PixelHeight; canvas.Width = source.PixelWidth; canvas.Height = source.PixelHeight;
            status.Text = $"{index + 1}/{paths.Count}　画像内をドラッグすると、その範囲だけを新しい画像として保存できます。";
        }
        catch { image.Source = null; status.Text = "画像を開けませんでした。元の画像は変更していません。"; }
        previous.IsEnabled = index > 0; next.IsEnabled = index < paths.Count - 1;
    }
    /// <summary>
    /// Replaces any earlier rectangle with a new one at the press point. Capturing the mouse keeps
    /// move and release events coming to the canvas even when the pointer leaves it.
    /// </summary>
    private void BeginSelection(object sender, MouseButtonEventArgs e) { if (source is null) return; if (box is not null) canvas.Children.Remove(box); start = e.GetPosition(canvas); box = new() { Stroke = Brushes.DeepSkyBlue, StrokeThickness = 2, Fill = new SolidColorBrush(Color.FromArgb(36,0,191,255)) }; Canvas.SetLeft(box,start.X); Canvas.SetTop(box,start.Y); canvas.Children.Add(box); canvas.CaptureMouse(); }
    /// <summary>
    /// Uses the minimum corner and absolute sizes so a drag in any direction draws correctly. For
    /// example, a start of (100,80) and a pointer at (40,120) give left 40, top 80, width 60 and
    /// height 40.
    /// </summary>
    private void MoveSelection(object sender, MouseEventArgs e) { if (box is null || !canvas.IsMouseCaptured) return; var p=e.GetPosition(canvas); Canvas.SetLeft(box,Math.Min(start.X,p.X)); Canvas.SetTop(box,Math.Min(start.Y,p.Y)); box.Width=Math.Abs(p.X-start.X); box.Height=Math.Abs(p.Y-start.Y); }
    private void EndSelection(object sender, MouseButtonEventArgs e)
    {
        if (box is null || source is null) return; canvas.ReleaseMouseCapture(); var p=e.GetPosition(canvas);
        // Clips the drag to the bitmap. For example, a start of (-10,20) and an end of (130,50) on
        // an image 120 px wide give x=0, y=20, w=120 and h=30.
        var x=Math.Max(0,Math.Min(start.X,p.X)); var y=Math.Max(0,Math.Min(start.Y,p.Y)); var w=Math.Min(source.PixelWidth,Math.Max(start.X,p.X))-x; var h=Math.Min(source.PixelHeight,Math.Max(start.Y,p.Y))-y;
        // A selection under 12 px on either side is dropped, which also covers a plain click and a
        // drag that lies wholly outside the image.
        if (w < 12 || h < 12) { canvas.Children.Remove(box); box=null; selection=Int32Rect.Empty; save.IsEnabled=false; status.Text="保存する範囲をもう一度ドラッグしてください。"; return; }
        // The int casts drop fractional pixels, so a 60.7 px width becomes 60.
        selection=new Int32Rect((int)x,(int)y,(int)w,(int)h); save.IsEnabled=true; status.Text=$"{index+1}/{paths.Count}　選択範囲 {selection.Width} × {selection.Height} px。新規保存すると元画像は残ります。";
    }
    private void SaveCrop()
    {
        if (source is null || selection.IsEmpty) return;
        // For a file named shot.png, the name passed to the callback is shot_範囲. Any exception
        // from cropping or from the callback is caught and reported only in the status line.
        try { var cropped = new CroppedBitmap(source, selection); cropped.Freeze(); saveSelection(cropped, System.IO.Path.GetFileNameWithoutExtension(paths[index]) + "_範囲"); status.Text="選んだ範囲を新しい画像として保存しました。元画像は残っています。"; }
        catch { status.Text="新しい画像を保存できませんでした。元画像は変更していません。"; }
    }
}
