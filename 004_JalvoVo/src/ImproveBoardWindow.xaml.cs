/*
 * A window that loads a catalog of reports from a development root, lets the user narrow the list
 * by application and by state, and shows one report's notes with action buttons. Reload loads the
 * catalog, rebuilds the application choices, picks a starting filter and refreshes the list.
 * Selecting a row rebuilds the detail pane. An action button loads that item's report book from
 * its folder, applies one change, saves it and reloads everything. The loading flag stops
 * selection and filter events from refreshing the list while the code itself is changing those
 * controls.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace JalvoVo
{
    public partial class ImproveBoardWindow : Window
    {
        /// <summary>
        /// Set while Reload and SelectUsefulFilter change controls in code, so the events this
        /// raises do not refresh the list halfway through. Each path that sets it clears it again
        /// before returning.
        /// </summary>
        private bool loading;
        /// <summary>
        /// Starts as an empty catalog, so the counts and item lists can be read before any load
        /// succeeds. A failed load leaves the last loaded catalog in place.
        /// </summary>
        private ImproveBoardCatalog catalog = new()
        {
            Applications = Array.Empty<ImproveBoardApplication>()
        };

        public ImproveBoardWindow()
        {
            InitializeComponent();
            Reload();
            改善の改善.取り付ける(this, "");
        }

        private void ReloadClick(object sender, RoutedEventArgs e) => Reload();

        private void SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!loading) RefreshList();
        }

        private void FilterChanged(object sender, RoutedEventArgs e)
        {
            // Also skipped until the window has loaded, so filter events raised during setup do
            // not refresh the list.
            if (IsLoaded && !loading) RefreshList();
        }

        private void ReportSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ShowDetail(ReportGrid.SelectedItem as ImproveBoardItem);
        }

        private void Reload()
        {
            loading = true;
            // On failure the old catalog and list stay on screen. Only the source text and footer
            // change, and the flag is cleared here because the normal path is skipped.
            if (!TryLoadCatalog(out var next, out var source))
            {
                loading = false;
                SourceText.Text = "読込先：" + source;
                FooterText.Text = "正本を読み込めないため、現在の一覧表示を保持しました。";
                return;
            }

            catalog = next;
            SourceText.Text = "読込先：" + source;

            // The first entry has no application. When it is selected, RefreshList falls back to
            // every item in the catalog.
            var choices = new List<ApplicationChoice>
            {
                new("ぜんぶ", $"ぜんぶ（GO待ち {catalog.WaitingForGoCount}／未対応 {catalog.UnhandledCount}）", null)
            };
            choices.AddRange(catalog.Applications.Select(x => new ApplicationChoice(x.Name, x.DisplayName, x)));
            ApplicationBox.ItemsSource = choices;
            ApplicationBox.DisplayMemberPath = "Display";
            // Selecting index 0 while loading is still true raises no refresh. The single refresh
            // runs at the end, after the notice and the filter are set.
            ApplicationBox.SelectedIndex = 0;
            loading = false;
            ShowNotice();
            SelectUsefulFilter();
            RefreshList();
        }

        private static bool TryLoadCatalog(out ImproveBoardCatalog next, out string source)
        {
            // The source text is the root path, or a fixed message when no root is found. The load
            // also fails when the readability check on the root fails. The empty catalog produced
            // on failure is discarded by the caller.
            var rootPath = ImproveBoardReader.FindDevelopmentRoot(AppContext.BaseDirectory);
            source = rootPath ?? "開発root未検出";
            if (rootPath == null || !ImproveBoardReader.AllReportFilesReadable(rootPath))
            {
                next = new ImproveBoardCatalog { Applications = Array.Empty<ImproveBoardApplication>() };
                return false;
            }

            next = ImproveBoardReader.Load(rootPath);
            return true;
        }

        private void ShowNotice()
        {
            // Each nonzero count adds one part. The notice box is hidden when none apply.
            var parts = new List<string>();
            if (catalog.WaitingForCheckCount > 0)
                parts.Add($"確認前 {catalog.WaitingForCheckCount} 件（直しました。こちらで確認します）");
            if (catalog.WaitingForGoCount > 0)
                parts.Add($"GO待ち {catalog.WaitingForGoCount} 件");
            if (catalog.ReasonMissingCount > 0)
                parts.Add($"★理由が書かれていない未対応 {catalog.ReasonMissingCount} 件");

            NoticeText.Text = string.Join("　／　", parts);
            NoticeBox.Visibility = parts.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        }

        private void SelectUsefulFilter()
        {
            // Priority order is GO-waiting, then waiting for check, then unhandled, else all. For
            // example, counts of 0, 2 and 5 check WaitingRadio. That radio filters on
            // WaitingForReview in RefreshList.
            loading = true;
            if (catalog.WaitingForGoCount > 0) GoRadio.IsChecked = true;
            else if (catalog.WaitingForCheckCount > 0) WaitingRadio.IsChecked = true;
            else if (catalog.UnhandledCount > 0) UnhandledRadio.IsChecked = true;
            else AllRadio.IsChecked = true;
            loading = false;
        }

        private void RefreshList()
        {
            // No selection, or the all entry, uses the catalog's full item list.
            IEnumerable<ImproveBoardItem> items = (ApplicationBox.SelectedItem as ApplicationChoice)?.Application?.Items ?? catalog.AllItems;

            // Only one branch applies. When AllRadio is checked, none match and the items stay
            // unfiltered.
            if (GoRadio.IsChecked == true) items = items.Where(x => x.State == ImproveBoardState.WaitingForGo);
            else if (UnhandledRadio.IsChecked == true) items = items.Where(x => x.State == ImproveBoardState.Unhandled);
            else if (WaitingRadio.IsChecked == true) items = items.Where(x => x.State == ImproveBoardState.WaitingForReview);
            else if (DoneRadio.IsChecked == true) items = items.Where(x => x.State == ImproveBoardState.Done);

            var shown = items.ToList();
            ReportGrid.ItemsSource = shown;
            // Selecting the first row raises ReportSelectionChanged, which draws that item's
            // detail.
            ReportGrid.SelectedIndex = shown.Count > 0 ? 0 : -1;
            FooterText.Text = shown.Count == 0
                ? $"この絞り込みでは0件です。（GO待ち {catalog.WaitingForGoCount}件／未対応 {catalog.UnhandledCount}件／まだ終わっていない {catalog.OpenCount}件）"
                : $"{shown.Count}件を表示中。（GO待ち {catalog.WaitingForGoCount}件／未対応 {catalog.UnhandledCount}件）";

            // Called here because setting -1 when nothing was selected raises no selection change,
            // so the detail pane would otherwise keep stale content.
            if (shown.Count == 0) ShowDetail(null);
        }

        private void ShowDetail(ImproveBoardItem? item)
        {
            DetailPanel.Children.Clear();
            // With no item, the text depends on whether any open items exist under other filters.
            if (item == null)
            {
                DetailPanel.Children.Add(new TextBlock
                {
                    Text = catalog.OpenCount > 0
                        ? $"この絞り込みでは0件です。ほかの絞り込みに {catalog.OpenCount} 件あります。"
                        : "まだ指摘はありません。",
                    Foreground = Brushes.Gray,
                    TextWrapping = TextWrapping.Wrap
                });
                return;
            }

            DetailPanel.Children.Add(Heading(item.ApplicationName + "　" + item.Report.Screen));
            DetailPanel.Children.Add(Text("受付：" + item.Report.When + "　／　" + item.Report.Id, "#263445"));
            DetailPanel.Children.Add(Badge(item.StateText));

            DetailPanel.Children.Add(Label("種類"));
            DetailPanel.Children.Add(new TextBlock { Text = item.ProblemKind, TextWrapping = TextWrapping.Wrap });
            DetailPanel.Children.Add(Label("依頼者優先度"));
            DetailPanel.Children.Add(new TextBlock { Text = item.BossPriority, TextWrapping = TextWrapping.Wrap });

            DetailPanel.Children.Add(Label("指摘"));
            if (item.Report.Notes.Count == 0)
                DetailPanel.Children.Add(Text("（指摘なし）", "#263445"));
            foreach (var note in item.Report.Notes)
            {
                var box = new StackPanel { Margin = new Thickness(0, 0, 0, 13) };
                box.Children.Add(Text($"{note.No}. {note.DisplayText}", "#263445"));
                box.Children.Add(Label("改善案"));
                box.Children.Add(Text(string.IsNullOrWhiteSpace(note.KingReply) ? "まだ改善案がありません" : note.KingReply, "#687384"));
                box.Children.Add(Text("状態：" + ImproveBoardDisplay.StateText(note.State), "#687384"));
                box.Children.Add(Text($"改善案の日時：{EmptyDate(note.ProposalWhen)}　承認：{EmptyDate(note.Approval)}　承認の日時：{EmptyDate(note.ApprovalWhen)}", "#687384"));
                box.Children.Add(Text($"修正の日時：{EmptyDate(note.FixedWhen)}　確認の日時：{EmptyDate(note.CheckedWhen)}", "#687384"));
                if (note.ReasonText.Length > 0)
                    box.Children.Add(Text("未対応の理由：" + note.ReasonText, note.ReasonMissing ? "#B03030" : "#687384"));
                var actions = new WrapPanel { Margin = new Thickness(0, 5, 0, 0) };
                // Each button captures this item and this note's number. The delegate receives the
                // freshly loaded book, the item id and that number.
                actions.Children.Add(ActionButton("GO", () => SaveAction(item, note.No, (book, id, no) => book.Approve(id, no))));
                actions.Children.Add(ActionButton("待った", () => SaveAction(item, note.No, (book, id, no) => book.Hold(id, no))));
                var check = ActionButton("済", () => SaveAction(item, note.No, (book, id, no) => book.Check(id, no, true)));
                // "済" is enabled only for a note that is fixed and whose approval is not "待った".
                check.IsEnabled = note.Fixed && note.Approval != "待った";
                actions.Children.Add(check);
                box.Children.Add(actions);
                DetailPanel.Children.Add(box);
            }

            DetailPanel.Children.Add(Label("したいこと"));
            DetailPanel.Children.Add(Text(string.IsNullOrWhiteSpace(item.Goal) ? "（記載なし）" : item.Goal, "#263445"));

            DetailPanel.Children.Add(Label("画像"));
            // A report without pages is shown as one page built from the report's own image file,
            // captioned "この画面".
            var pages = item.Report.Pages.Count > 0
                ? item.Report.Pages
                : new List<ReportPage> { new() { No = 1, ImageFile = item.Report.ImageFile, Caption = "この画面" } };
            var hasImage = false;
            foreach (var page in pages)
            {
                // A null file name becomes empty for the path, then is skipped by the blank check.
                // Files that do not exist are skipped without a message.
                var path = Path.Combine(item.ReportFolder, page.ImageFile ?? "");
                if (string.IsNullOrWhiteSpace(page.ImageFile) || !File.Exists(path)) continue;
                hasImage = true;
                var button = new Button
                {
                    Content = $"画像を開く　{page.No}: {page.Caption}",
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                    Padding = new Thickness(12, 6, 12, 6),
                    Margin = new Thickness(0, 0, 0, 6)
                };
                button.Click += (_, _) => OpenImage(path);
                DetailPanel.Children.Add(button);
            }
            // Shown only when no page produced a button.
            if (!hasImage) DetailPanel.Children.Add(Text("（画像なし）", "#687384"));
        }

        private static TextBlock Heading(string value) => new()
        {
            Text = value,
            FontSize = 20,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1F3A5F")),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 8)
        };
        private static TextBlock Label(string value) => new()
        {
            Text = value,
            FontWeight = FontWeights.SemiBold,
            FontSize = 15,
            Margin = new Thickness(0, 18, 0, 6)
        };
        /// <summary>
        /// Gray-blue body text is the default. Callers pass a different hex color for secondary or
        /// warning lines.
        /// </summary>
        private static TextBlock Text(string value, string color = "#263445") => new()
        {
            Text = value,
            Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color)),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 5)
        };
        private static Border Badge(string value) => new()
        {
            Child = Text(value),
            Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#EAF0F7")),
            Padding = new Thickness(8, 4, 8, 1),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            Margin = new Thickness(0, 3, 0, 3)
        };

        /// <summary>
        /// Null or blank dates are shown as "未記録".
        /// </summary>
        private static string EmptyDate(string value) => string.IsNullOrWhiteSpace(value) ? "未記録" : value;

        private static Button ActionButton(string caption, Action action)
        {
            var button = new Button { Content = caption, Padding = new Thickness(14, 5, 14, 5), Margin = new Thickness(0, 0, 8, 0) };
            button.Click += (_, _) => action();
            return button;
        }

        /// <summary>
        /// The book is read from disk again on each click, not taken from the catalog. When the
        /// change returns false, nothing is saved or reloaded. After a save, Reload resets the
        /// application choice to the first entry and picks the filter again from the new counts.
        /// </summary>
        private void SaveAction(ImproveBoardItem item, int no, Func<ScreenReportBook, string, int, bool> change)
        {
            var book = ScreenReportBook.Load(item.ReportFolder);
            if (!change(book, item.Id, no)) return;
            book.Save(item.ReportFolder);
            Reload();
        }

        private static void OpenImage(string path)
        {
            // Opens the file with the shell's associated program. Any exception is swallowed, so a
            // failed open shows nothing.
            try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); }
            catch { }
        }

        /// <summary>
        /// Display is the text bound through DisplayMemberPath. Application is null only for the
        /// all entry.
        /// </summary>
        private sealed record ApplicationChoice(
            string Name,
            string Display,
            ImproveBoardApplication? Application);
    }
}
