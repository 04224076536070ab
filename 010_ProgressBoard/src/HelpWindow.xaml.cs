/*
 * Shows a window of help pages, one tab per page, where choosing a tab redraws the lead text, the
 * optional screenshot, the numbered round markers over the screenshot and a numbered list of short
 * labels on the right. The constructor wraps the window's content in a grid with an assist panel.
 * It then loads the pages, creates the tabs and shows the first page. Show stores the current
 * index, which PlaceNumbers reads again on every resize of the picture area, so the markers follow
 * the image's fitted position.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ProgressBoard.Application.Shell;
using ProgressBoard.Views.Common;

namespace ProgressBoard;

/// <summary>
/// 利用方法ウィンドウ。
///
/// 画面ごとの説明を左のタブで切り替えて見る。写真の上に番号、右にその番号の名前一覧。
/// 写真のない画面では写真の欄を畳み、番号の一覧だけを出す。
/// </summary>
public partial class HelpWindow : Window
{
    private const double SheetWidth = 1600.0;

    /// <summary>写真の上に出す●と番号の大きさ。</summary>
    private const double MarkSize = 30.0;

    /// <summary>
    /// Pages in tab order; tabs holds one button per page in the same order, so a button's index in
    /// tabs is its page index.
    /// </summary>
    private readonly IReadOnlyList<HelpPage> pages;
    private readonly List<Button> tabs = new List<Button>();

    /// <summary>
    /// Index of the page on display, set by Show and read by PlaceNumbers, which also runs on
    /// resize without being told which page is shown.
    /// </summary>
    private int current;

    public HelpWindow(IReadOnlyList<HelpPage>? given = null)
    {
        InitializeComponent();
        IxvoFenMenuWindow.ShowManualEntry(ManualButton);
        var original = (UIElement)Content;
        // The content is detached before it goes into the new grid, since an element that is still
        // the window's content cannot become another panel's child.
        Content = null;
        Content = WithAiPanel(original, "SCR-039");
        ScreenControlBinder.Set(CloseButton, "S039-BACK");
        ScreenControlBinder.Set(AiButton, "AI-SCR-039");
        // With no pages passed in, pages are loaded; an empty result is handled by Show, which
        // then shows a message instead of a page.
        pages = given ?? HelpPage.LoadAll();
        BuildTabs();
        // Show must run after BuildTabs because it restyles the tab buttons by index.
        Show(0);
        JalvoVo.ImproveButtons.AttachTo(this, "プロジェクト管理", "取説", () => MainWindow.CurrentPerson);
    }

    private void BuildTabs()
    {
        foreach (var page in pages)
        {
            var tab = new Button { Content = page.Name, Margin = new Thickness(6, 0, 0, 0), Tag = page };
            tab.Click += TabClick;
            tabs.Add(tab);
        }
        TabList.ItemsSource = tabs;
    }

    private void TabClick(object sender, RoutedEventArgs e)
    {
        // IndexOf gives the page index; a button not in tabs would give -1, which Show clamps to
        // 0.
        if (sender is Button tab) Show(tabs.IndexOf(tab));
    }

    private void Show(int index)
    {
        if (pages.Count == 0)
        {
            LeadText.Text = "利用方法の説明が、まだありません。";
            FootNote.Text = "";
            Sheet.Children.Clear();
            return;
        }
        // Clamping keeps any index in 0..Count-1, e.g. -1 becomes 0 and 7 with five pages becomes
        // 4.
        index = Math.Clamp(index, 0, pages.Count - 1);
        current = index;
        var page = pages[index];

        // The chosen tab gets the primary style and every other tab the plain one, so the
        // highlight moves with the selection.
        for (var i = 0; i < tabs.Count; i++)
            tabs[i].Style = (Style)FindResource(i == index ? "NwsButtonPrimary" : "NwsButton");

        LeadText.Text = page.Lead;
        Sheet.Children.Clear();

        if (page.HasImage)
        {
            // With a picture the columns are picture (star), a 12-unit gap and a 320-unit list;
            // without one the first two drop to zero and the list takes the whole width.
            PictureColumn.Width = new GridLength(1, GridUnitType.Star);
            PictureGapColumn.Width = new GridLength(12);
            StepsColumn.Width = new GridLength(320);
            PictureArea.Visibility = Visibility.Visible;
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // OnLoad reads the whole image during EndInit, so the file is not kept open after
            // loading.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.UriSource = new Uri(page.ImagePath);
            bitmap.EndInit();
            Shot.Source = bitmap;
            // The footnote's time is the image file's last write time, in local time.
            FootNote.Text = $"この絵は {File.GetLastWriteTime(page.ImagePath):yyyy-MM-dd HH:mm} に撮ったものです。";
        }
        else
        {
            // 写真が無いときは欄を畳む。
            Shot.Source = null;
            PictureArea.Visibility = Visibility.Collapsed;
            PictureColumn.Width = new GridLength(0);
            PictureGapColumn.Width = new GridLength(0);
            StepsColumn.Width = new GridLength(1, GridUnitType.Star);
            FootNote.Text = "写真なし。番号の説明をご覧ください。";
        }
        // At first layout the image may still have zero size; PlaceNumbers then draws nothing and
        // the SizeChanged handler draws the markers later.
        PlaceNumbers();

        ShowTagList(page);
    }

    /// <summary>
    /// Resizing changes the image's rendered size and offset, so every marker is placed again.
    /// </summary>
    private void PictureArea_SizeChanged(object sender, SizeChangedEventArgs e) => PlaceNumbers();

    /// <summary>写真に重なる●と番号を、各番号の位置（写真の左・上からの割合）に出す。</summary>
    private void PlaceNumbers()
    {
        Sheet.Children.Clear();
        if (pages.Count == 0) return;
        var page = pages[Math.Clamp(current, 0, pages.Count - 1)];
        if (Shot.Source is not BitmapSource) return;     // 写真が無ければ図は出さない（右の一覧だけ見る）
        if (page.Tags.Count == 0) return;

        // 写真は枠の中に縦横比を保って収まる。絵のある大きさを計算する。
        var box = Shot.ActualWidth;
        var boxHeight = Shot.ActualHeight;
        // Before layout the actual size is zero; nothing is drawn until a later size change.
        if (box <= 0.0 || boxHeight <= 0.0) return;

        var pictureWidth = box;
        var pictureHeight = boxHeight;
        if (Shot.Source is BitmapSource bitmap && bitmap.PixelWidth > 0 && bitmap.PixelHeight > 0)
        {
            // Uniform fit, so the smaller ratio wins: a box of 800x600 and an image of 1600x900
            // give min(0.5, 0.667) = 0.5, so the picture is 800x450.
            var scale = Math.Min(box / bitmap.PixelWidth, boxHeight / bitmap.PixelHeight);
            pictureWidth = bitmap.PixelWidth * scale;
            pictureHeight = bitmap.PixelHeight * scale;
        }
        // キャンバスから見た写真の左上。中央に置く。
        double originX, originY;
        try
        {
            var at = Shot.TranslatePoint(new Point(0, 0), Sheet);
            // The spare space is split evenly; in the example originX = at.X and originY = at.Y +
            // (600 - 450) / 2 = at.Y + 75.
            originX = at.X + (Shot.ActualWidth - pictureWidth) / 2.0;
            originY = at.Y + (Shot.ActualHeight - pictureHeight) / 2.0;
        }
        catch (InvalidOperationException)
        {
            // TranslatePoint throws when the image and the canvas share no visual ancestor, e.g.
            // before they are in the visual tree; the markers are then skipped.
            return;
        }

        foreach (var tag in page.Tags)
        {
            var mark = Circle(tag.Number, MarkSize, 17);
            mark.BorderBrush = (Brush)FindResource("White");
            mark.BorderThickness = new Thickness(2.5);
            // Percentages are taken from the picture's left and top edges: 50% on the 800x450
            // picture puts the marker's top-left at originX + 400, originY + 225.
            var left = originX + pictureWidth * tag.LeftPercent / 100.0;
            var top = originY + pictureHeight * tag.TopPercent / 100.0;
            // Keeps the whole 30-unit marker on the picture: left runs from originX to originX +
            // pictureWidth - 30, and Math.Max keeps the range valid when the picture is narrower
            // than a marker.
            Canvas.SetLeft(mark, Math.Clamp(left, originX, Math.Max(originX, originX + pictureWidth - MarkSize)));
            Canvas.SetTop(mark, Math.Clamp(top, originY, Math.Max(originY, originY + pictureHeight - MarkSize)));
            Sheet.Children.Add(mark);
        }
    }

    /// <summary>右に、番号と名前の一覧を出す。</summary>
    private void ShowTagList(HelpPage page)
    {
        TagListPanel.Children.Clear();
        // A page without tags gets a note instead of an empty list.
        if (page.Tags.Count == 0)
        {
            TagListPanel.Children.Add(new TextBlock
            {
                Text = "この画面には、まだ番号の説明がありません。",
                Foreground = (Brush)FindResource("SubInk"),
                FontFamily = (FontFamily)FindResource("UiFont"),
                TextWrapping = TextWrapping.Wrap
            });
            return;
        }
        foreach (var tag in page.Tags)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 9) };
            // List entries use a 24-unit circle with font size 14, smaller than the 30-unit
            // markers, but they carry the same numbers, so each entry matches its marker.
            row.Children.Add(Circle(tag.Number, 24, 14));
            row.Children.Add(new TextBlock
            {
                Text = tag.ShortWord,
                Foreground = (Brush)FindResource("Ink"),
                FontFamily = (FontFamily)FindResource("UiFont"),
                TextWrapping = TextWrapping.Wrap,
                TextTrimming = TextTrimming.None,
                Width = 240,
                Margin = new Thickness(9, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            });
            TagListPanel.Children.Add(row);
        }
    }

    /// <summary>●に番号を白い太字で入れた円を作る。</summary>
    private Border Circle(int number, double size, double fontSize)
    {
        // A corner radius of half the size turns the square border into a circle.
        return new Border
        {
            Background = (Brush)FindResource("Brand"),
            CornerRadius = new CornerRadius(size / 2.0),
            Width = size,
            Height = size,
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = number.ToString(),
                Foreground = (Brush)FindResource("White"),
                FontFamily = (FontFamily)FindResource("UiFont"),
                FontSize = fontSize,
                FontWeight = FontWeights.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        };
    }

    private void CloseClick(object sender, RoutedEventArgs e) => Close();
    private void ManualClick(object sender, RoutedEventArgs e) => ManualDocument.Open(this);
    /// <summary>
    /// Only opens an information dialog owned by this window; the page on display is not changed.
    /// </summary>
    private void AiClick(object sender, RoutedEventArgs e) => new MessageDialogWindow(new MessageDialogViewModel { Title = "この画面の利用方法をAIに相談", Message = "表示中の取扱説明を基準に操作を案内します。相談に失敗しても元画面の入力・選択・保存状態は変更しません。", ButtonSet = new[] { "閉じる" } }) { Owner = this }.ShowDialog();

    /// <summary>既存ウィンドウの内容を変更せず、右端へ常時表示AIパネルを添える。</summary>
    private static UIElement WithAiPanel(UIElement original, string screenId)
    {
        // Column 0 stretches to hold the original content and column 1 sizes to the panel, so the
        // panel sits at the right edge.
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(original);
        var panel = new AiAssistPanel(screenId);
        Grid.SetColumn(panel, 1);
        grid.Children.Add(panel);
        return grid;
    }
}
