/*
 * Turns raw timestamped AI token records into a summary of the current month and shows it in a
 * window. Build parses and filters the records once, then derives one row per day of this month,
 * plus totals for last month and for this month up to now. The constructor takes that Summary and
 * lays out a header, a scrolling day table and a totals footer, all coloured through named
 * resource keys. Both steps should receive the same now: Build decides which rows are future,
 * while the constructor decides which row is today and builds the labels.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;           // WindowStartupLocation, VerticalAlignment, HorizontalAlignment, GridLength, GridUnitType, Thickness, CornerRadius
using System.Windows.Automation;// AutomationProperties
using System.Windows.Controls;  // Border, Button, ColumnDefinition, DockPanel, Grid, RowDefinition, ScrollBarVisibility, ScrollViewer, StackPanel, TextBlock

namespace ProgressBoard.Views.Ai;

/// <summary>
/// AIトークンの実績を見せる小窓。
/// 今月の日ごとの内訳（未来日は「―」）と、下部に今月計・先月計を出す。
/// </summary>
public sealed class AiTokenMonthWindow : Window
{
    /// <summary>生の取引（表示日時文字列 + トークン）から、画面に出す形を作る（純粋関数）。
    /// now より後の日付は「未来」として件数・トークンを今月計から外し、表では「―」にする。</summary>
    public static Summary Build(IEnumerable<(string, int)> records, DateTime now)
    {
        // A null sequence is treated as empty. Unparsable strings and any time later than now,
        // even later today, are dropped here, so every count below sees only past records. For
        // example, with now at the 15th 10:00, a record for the 15th 12:00 counts nowhere.
        var rows = (records ?? [])
            .Select(r => (ok: DateTime.TryParse(r.Item1, out var d), d, r.Item2))
            .Where(x => x.ok && x.d <= now) // 日時として読めない件と未来日を計算に入れない
            .ToList();
        var today = DateOnly.FromDateTime(now);
        var first = new DateOnly(today.Year, today.Month, 1);
        // Start of last month; AddMonths handles the rollover from January back to December of the
        // previous year.
        var lastFirst = first.AddMonths(-1);

        // 今月の日ごとの行（今月1日〜今月末）。
        var days = new List<DayRow>();
        // The loop stops once AddDays crosses into the next month, so it yields 28 to 31 rows, one
        // for each day of the month.
        for (var day = first; day.Month == first.Month; day = day.AddDays(1))
        {
            // Scans every filtered row for each day, so cost grows with days times records;
            // records from other months never match.
            var inDay = rows.Where(x => DateOnly.FromDateTime(x.d) == day).ToList();
            // Future means day > today. Because rows already excludes times after now, future rows
            // always carry zero count and zero tokens.
            days.Add(new DayRow(day, inDay.Count, inDay.Sum(x => x.Item3), day > today));
        }
        // 今月計・先月計（今月計は未来日を含めず、「今日」までの話）。
        var lastMonth = rows.Where(x => { var dd = DateOnly.FromDateTime(x.d); return dd >= lastFirst && dd < first; }).ToList();
        // Bounded from the 1st to today, which gives the same range the day rows cover up to now.
        var thisMonth = rows.Where(x => { var dd = DateOnly.FromDateTime(x.d); return dd >= first && dd <= today; }).ToList();
        return new Summary(days, lastMonth.Count, lastMonth.Sum(x => x.Item3), thisMonth.Count, thisMonth.Sum(x => x.Item3));
    }

    /// <summary>
    /// now should be the value given to Build. Here it picks the highlighted row and the month
    /// labels, while the Future flags come from the summary.
    /// </summary>
    public AiTokenMonthWindow(Summary summary, DateTime now)
    {
        Title = "AIトークンの実績";
        Width = 520; Height = 760; MinWidth = 420; MinHeight = 480;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        SetResourceReference(StyleProperty, "BrilevioWindow");

        // Children dock in the order they are added: header on top, footer at the bottom, and the
        // last child, the table, fills the remaining space. Adding the table earlier would change
        // the layout.
        var root = new DockPanel { Margin = new Thickness(16, 78, 16, 14) };

        // 上部：見出し、下に説明の一行。
        var header = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
        header.Children.Add(new TextBlock
        {
            Text = $"{now:yyyy年M月}の日ごとの使用量",
            FontSize = 16, FontWeight = System.Windows.FontWeights.Bold,
        });
        var note = new TextBlock
        {
            Text = "このPCのプロジェクト管理で使ったAIの、おおよその量です。",
            FontSize = 11, Margin = new Thickness(0, 2, 0, 0),
        };
        note.SetResourceReference(TextBlock.ForegroundProperty, "InkSub");
        header.Children.Add(note);
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);

        // 下部（閉じる／今月計・先月計）。
        var bottom = new Border
        {
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(0, 10, 0, 0),
            Margin = new Thickness(0, 8, 0, 0),
        };
        bottom.SetResourceReference(Border.BorderBrushProperty, "Line");
        var bottomPanel = new DockPanel();
        var closeButton = new Button
        {
            Content = "閉じる", Padding = new Thickness(14, 4, 14, 4),
            VerticalAlignment = VerticalAlignment.Bottom, IsCancel = true,
        };
        closeButton.SetResourceReference(StyleProperty, "BrilevioButton");
        // IsCancel lets Esc activate this button, and the handler closes the window.
        closeButton.Click += (_, _) => Close();
        DockPanel.SetDock(closeButton, Dock.Right);
        bottomPanel.Children.Add(closeButton);
        var totals = new StackPanel();
        // Derives last month's label from now, matching the range Build used for the last-month
        // totals.
        var firstDay = new DateTime(now.Year, now.Month, 1);
        var lastMonthLabel = firstDay.AddMonths(-1);
        totals.Children.Add(TotalLine($"先月（{lastMonthLabel:M月}）の累計", summary.LastMonthCount, summary.LastMonthTokens, "AITOKEN-LAST-MONTH", strong: false));
        totals.Children.Add(TotalLine($"今月（{now:M月d日}まで）の累計", summary.ThisMonthCount, summary.ThisMonthTokens, "AITOKEN-THIS-MONTH", strong: true));
        bottomPanel.Children.Add(totals);
        bottom.Child = bottomPanel;
        DockPanel.SetDock(bottom, Dock.Bottom);
        root.Children.Add(bottom);

        // 表（日付・回数・トークン。今日の行は背景を敷き、日付とトークンを太字にする）。
        var table = new Grid();
        AutomationProperties.SetAutomationId(table, "AITOKEN-DAY-LIST");
        // The date column takes the leftover width; the count and token columns are fixed at 80
        // and 130.
        table.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        table.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(80) });
        table.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(130) });
        table.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        cell(0, 0, "日付", true, "InkSub", HorizontalAlignment.Left);
        cell(0, 1, "回数", true, "InkSub", HorizontalAlignment.Right);
        cell(0, 2, "トークン", true, "InkSub", HorizontalAlignment.Right);
        // Indexed by the DayOfWeek number, which counts Sunday as 0.
        string[] dayKanji = ["日", "月", "火", "水", "木", "金", "土"];
        var todayOnly = DateOnly.FromDateTime(now);
        // Row 0 is the header, so day rows start at 1.
        var r = 1;
        foreach (var d in summary.Days)
        {
            table.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var isToday = d.Day == todayOnly;
            if (isToday) // 今日の行に背景を敷く
            {
                // The band is added before that row's text cells, so it renders behind them.
                var band = new Border();
                band.SetResourceReference(Border.BackgroundProperty, "ProgressSelectedBg");
                Grid.SetRow(band, r); Grid.SetColumnSpan(band, 3);
                table.Children.Add(band);
            }
            var ink = d.Future ? "InkFaint" : "Ink";
            // For example, today being Tuesday March 3 renders as 3/3（火） followed by a full-width
            // space and 今日.
            cell(r, 0, $"{d.Day.Month}/{d.Day.Day}（{dayKanji[(int)d.Day.DayOfWeek]}）{(isToday ? "\u3000今日" : "")}", isToday, ink, HorizontalAlignment.Left);
            // Future days show a dash instead of zero, and N0 adds digit-group separators.
            cell(r, 1, d.Future ? "―" : $"{d.Count:N0} 回", false, ink, HorizontalAlignment.Right);
            cell(r, 2, d.Future ? "―" : $"{d.Tokens:N0}", isToday, ink, HorizontalAlignment.Right);
            r++;
        }
        var tableBorder = new Border
        {
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6),
            Child = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = table },
        };
        tableBorder.SetResourceReference(Border.BorderBrushProperty, "Line");
        tableBorder.SetResourceReference(Border.BackgroundProperty, "CardBg");
        root.Children.Add(tableBorder);

        Content = root;
        SetResourceReference(BackgroundProperty, "PageBg");

        // This local function closes over table, so it may only run after table is assigned. It
        // places one text cell in the grid and colours it by resource key.
        void cell(int row, int col, string text, bool bold, string ink, HorizontalAlignment align)
        {
            var c = new TextBlock { Text = text, FontWeight = bold ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal, HorizontalAlignment = align, Margin = new Thickness(6, 3, 6, 3), FontSize = 12 };
            c.SetResourceReference(TextBlock.ForegroundProperty, ink);
            Grid.SetRow(c, row); Grid.SetColumn(c, col);
            table.Children.Add(c);
        }
    }

    /// <summary>今月計・先月計の一行（「30,025 トークン（1,234 回）」の形）。</summary>
    private static FrameworkElement TotalLine(string label, int count, int tokens, string id, bool strong)
    {
        var p = new DockPanel { Margin = new Thickness(0, 1, 12, 1) };
        var value = new TextBlock
        {
            Text = $"{tokens:N0} トークン（{count:N0} 回）",
            FontWeight = System.Windows.FontWeights.Bold, FontSize = strong ? 14 : 12,
        };
        value.SetResourceReference(TextBlock.ForegroundProperty, strong ? "Brand" : "Ink");
        // The value is docked right and added first, so the label added next fills the remaining
        // width on the left.
        DockPanel.SetDock(value, Dock.Right);
        p.Children.Add(value);
        p.Children.Add(new TextBlock { Text = label, FontSize = strong ? 14 : 12, FontWeight = strong ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal, VerticalAlignment = VerticalAlignment.Center });
        AutomationProperties.SetAutomationId(p, id);
        // The accessible name uses the raw token number without separators, unlike the visible
        // text.
        AutomationProperties.SetName(p, $"{label} {tokens}");
        return p;
    }

    /// <summary>表の一日分（日付・件数・トークン・未来日か）。</summary>
    public sealed record DayRow(DateOnly Day, int Count, int Tokens, bool Future);
    /// <summary>この月の集計（今月の日ごと + 下部の累計に要る合計）。</summary>
    public sealed record Summary(IReadOnlyList<DayRow> Days, int LastMonthCount, int LastMonthTokens, int ThisMonthCount, int ThisMonthTokens);
}
