/*
 * Shows the reports stored under a folder for one screen, or for the whole app when the scope box
 * is ticked, as cards that open to list each note and the assignee's reply. Draw rebuilds every
 * card from a fresh load of the folder, so the only state kept between redraws is the set of
 * opened report ids. Clicking a card's header flips its id in that set and redraws. The approve
 * button and the confirm checkbox go through Order and Mark, which each load the book again,
 * change one note, save it with SaveWithRetry and then redraw.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace JalvoVo
{
    /// <summary>
    /// 指摘を出した人が、返ってきた「改善案」を読んで、進める指示や直ったことの確認をする窓。
    /// </summary>
    public partial class ImproveReplyWindow : Window
    {
        private readonly string app;     // 開いているアプリ
        private readonly string screen;  // 開いていた画面
        private readonly string folder;  // 記録の置かれているフォルダ

        // 中身を開いている指摘
        private readonly HashSet<string> opened = new();

        // 付箋ごとの線の色
        private static readonly Color[] Colors =
        {
            Color.FromRgb(0xD8, 0x5A, 0x30),
            Color.FromRgb(0x37, 0x8A, 0xDD),
            Color.FromRgb(0x1D, 0x9E, 0x75),
            Color.FromRgb(0xD4, 0x53, 0x7E),
            Color.FromRgb(0xBA, 0x75, 0x17),
        };

        /// <param name="app">アプリ名</param>
        /// <param name="screen">開いていた画面</param>
        /// <param name="folder">記録の置かれているフォルダ</param>
        /// <param name="showAllScreens">最初からアプリ全体を出すか</param>
        public ImproveReplyWindow(string app, string screen, string folder,
            bool showAllScreens = false)
        {
            InitializeComponent();
            DevOnlyBadge.Visibility = Visibility.Collapsed;

            this.app = app;
            this.screen = screen;
            this.folder = folder;
            Title = "改善案　—　" + screen;
            // This is set before the first Draw because Draw reads it to choose the scope. Setting
            // IsChecked in code does not raise Click, so Scope_Click does not run here.
            AllScreens.IsChecked = showAllScreens;

            // The first Draw happens only after the fields are set, because it reads folder, app
            // and screen.
            Draw();
            改善の改善.取り付ける(this, "");
        }

        // ================================================================
        // 読み直す
        private void Reload_Click(object s, RoutedEventArgs e) => Draw();

        // 絞り込み
        private void Scope_Click(object s, RoutedEventArgs e) => Draw();

        // ================================================================
        // 一覧を組み立てる
        private void Draw()
        {
            // Every card is thrown away and rebuilt. Because the book is read from disk each time,
            // changes saved by anyone else appear on every redraw.
            ListPanel.Children.Clear();

            var book = ScreenReportBook.Load(folder);
            bool all = AllScreens.IsChecked == true;
            // Select decides which reports are shown and in what order. The heading and the empty
            // text below use only the count it returns.
            var reports = ImproveReplyScope.Select(book, app, screen, all);

            HeadText.Text = all
                ? $"{app}　に出した指摘（新しい順・{reports.Count}件）"
                : $"{screen}　に出した指摘（新しい順・{reports.Count}件）";
            // With zero reports the loop below adds nothing, and this text is the only thing in
            // the list.
            EmptyText.Visibility = reports.Count == 0 ? Visibility.Visible
                                                      : Visibility.Collapsed;

            foreach (var report in reports)
                ListPanel.Children.Add(Card(report));
        }

        // 一つの指摘を描く
        private Border Card(ScreenReport report)
        {
            // The report's overall state sets the tag text and colours and the card border. Any
            // state Look does not recognise gets the red "not handled" style.
            var (label, back, ink, line) = Look(report.State);

            // ---- カード全体 ----
            var card = new Border
            {
                Background = Brushes.White,
                BorderBrush = new SolidColorBrush(line),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(13, 11, 13, 11),
                Margin = new Thickness(0, 0, 0, 8),
            };

            var frame = new StackPanel();

            // ---- 見出し ----
            var head = new Grid { Cursor = Cursors.Hand, Background = Brushes.Transparent };
            // The first column has a fixed width of 126 so the dates line up across cards. The
            // screen text takes the remaining width, and the status tag is sized to its content.
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(126) });
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var when = new TextBlock
            {
                Text = report.When,
                Foreground = new SolidColorBrush(Color.FromRgb(0x8A, 0x93, 0xA0)),
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(when, 0);
            head.Children.Add(when);

            var shot = new TextBlock
            {
                Text = report.Screen + "　" + report.CountText,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(shot, 1);
            head.Children.Add(shot);

            var tag = new Border
            {
                Background = new SolidColorBrush(back),
                Padding = new Thickness(9, 3, 9, 3),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock { Text = label, FontSize = 11, Foreground = new SolidColorBrush(ink) },
            };
            Grid.SetColumn(tag, 2);
            head.Children.Add(tag);

            frame.Children.Add(head);

            // ---- 中身 ----
            var body = new StackPanel
            {
                Margin = new Thickness(0, 10, 0, 0),
                Visibility = opened.Contains(report.Id) ? Visibility.Visible : Visibility.Collapsed,
            };

            // The body's visibility was set just above from the opened set, so a card that was
            // expanded stays expanded after a redraw. Each note becomes one row with a coloured
            // left bar.
            for (int i = 0; i < report.Notes.Count; i++)
            {
                var note = report.Notes[i];

                // The bar colour cycles through the five colours by note index. For example, the
                // sixth note (i = 5) gets 5 % 5 = 0 and reuses the first colour.
                var line0 = new Border
                {
                    BorderBrush = new SolidColorBrush(Colors[i % Colors.Length]),
                    BorderThickness = new Thickness(3, 0, 0, 0),
                    Padding = new Thickness(9, 2, 0, 2),
                    Margin = new Thickness(0, 0, 0, 9),
                };

                var row = new StackPanel();
                row.Children.Add(new TextBlock
                {
                    Text = $"{note.No}. {note.DisplayText}",
                    TextWrapping = TextWrapping.Wrap,
                });
                // An empty reply means the assignee has not started yet, so a placeholder is shown
                // in its place.
                row.Children.Add(new TextBlock
                {
                    Text = note.KingReply.Length > 0
                        ? "担当者：" + note.KingReply
                        : "担当者：まだ手を付けていません",
                    Foreground = new SolidColorBrush(Color.FromRgb(0x6B, 0x74, 0x84)),
                    FontSize = 12,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 3, 0, 5),
                });

                // 向きを決める操作は、担当者が返した後だけ出す
                string id = report.Id;
                // The id and number are copied into locals that the click handlers below capture.
                // Each button then acts on its own report and note even after the loop has moved
                // on.
                int noNo = note.No;
                // Skipped notes, and notes with no reply yet, show text only. No action is offered
                // on them.
                if (!note.Skipped && note.KingReply.Length > 0)
                {
                    switch (note.State)
                    {
                        // The assignee has proposed a fix. The reporter can approve it, which
                        // calls Order.
                        case "改善案が出ました":
                            var order = new Button
                            {
                                Content = "★この案でやってください",
                                HorizontalAlignment = HorizontalAlignment.Left,
                                Padding = new Thickness(14, 6, 14, 6),
                                Background = new SolidColorBrush(Color.FromRgb(0x1F, 0x3A, 0x5F)),
                                Foreground = Brushes.White,
                                BorderThickness = new Thickness(0),
                                FontSize = 12,
                            };
                            order.Click += (_, _) => Order(id, noNo);
                            row.Children.Add(order);
                            break;

                        // This case shows only a label and a progress bar. Nothing here changes
                        // the record.
                        case "直しています":
                            // 担当者の番。指摘を出した人には手を出させず、居ることだけ分からせる。
                            var doing = new StackPanel { Orientation = Orientation.Horizontal };
                            doing.Children.Add(new TextBlock
                            {
                                Text = "担当者が直しています…",
                                Foreground = new SolidColorBrush(Color.FromRgb(0x85, 0x4F, 0x0B)),
                                FontSize = 12,
                                VerticalAlignment = VerticalAlignment.Center,
                                Margin = new Thickness(0, 0, 10, 0),
                            });
                            doing.Children.Add(new ProgressBar
                            {
                                IsIndeterminate = true,
                                Height = 4,
                                Width = 140,
                                Foreground = new SolidColorBrush(Color.FromRgb(0xEF, 0x9F, 0x27)),
                                Background = new SolidColorBrush(Color.FromRgb(0xFA, 0xEE, 0xDA)),
                                BorderThickness = new Thickness(0),
                                VerticalAlignment = VerticalAlignment.Center,
                            });
                            row.Children.Add(doing);
                            break;

                        // Every other note state with a reply lands here. The checkbox shows and
                        // toggles the reporter's confirmation.
                        default:
                            // 修正済みなど
                            var check = new CheckBox
                            {
                                Content = note.BossChecked ? "確認しました" : "★直ったのを確認しました",
                                IsChecked = note.BossChecked,
                                FontSize = 12,
                            };
                            // By the time Click runs, the checkbox has already toggled. Its new
                            // IsChecked value is sent as the confirmation to record.
                            check.Click += (_, _) => Mark(id, noNo, check.IsChecked == true);
                            row.Children.Add(check);
                            break;
                    }
                }

                line0.Child = row;
                body.Children.Add(line0);
            }

            // したいこと
            if (report.Goal.Length > 0)
            {
                body.Children.Add(new TextBlock
                {
                    Text = "したいこと：" + report.Goal,
                    Foreground = new SolidColorBrush(Color.FromRgb(0x6B, 0x74, 0x84)),
                    FontSize = 12,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 2, 0, 4),
                });
            }

            // The image file name is resolved relative to the records folder. The button appears
            // only when that file exists when the card is drawn.
            string image = Path.Combine(folder, report.ImageFile);
            if (File.Exists(image))
            {
                var open = new Button
                {
                    Content = "枠つきの画像を開く",
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Padding = new Thickness(12, 5, 12, 5),
                    Background = Brushes.White,
                    BorderBrush = new SolidColorBrush(Color.FromRgb(0xB9, 0xC2, 0xCC)),
                    BorderThickness = new Thickness(1),
                    Margin = new Thickness(0, 4, 0, 0),
                };
                open.Click += (_, _) =>
                {
                    // UseShellExecute lets the shell open the image with its associated program.
                    // Any failure is written to the log in the folder instead of being thrown.
                    try { Process.Start(new ProcessStartInfo(image) { UseShellExecute = true }); }
                    catch (Exception ex) { ImproveLog.Write(folder, "画像を開けません", ex); }
                };
                body.Children.Add(open);
            }

            frame.Children.Add(body);
            head.MouseLeftButtonUp += (_, _) =>
            {
                // Add returns false when the id is already in the set, and then it is removed. One
                // click therefore opens a closed card or closes an open one, and the full redraw
                // applies it.
                if (!opened.Add(report.Id)) opened.Remove(report.Id);
                Draw();
            };

            card.Child = frame;
            return card;
        }

        // --------------------------------------------------
        // 状態ごとの見た目
        private static (string label, Color back, Color ink, Color line) Look(string state)
        {
            // The state strings must match exactly. The default arm covers every other value,
            // including states not listed here.
            return state switch
            {
                "済" => ("済", Color.FromRgb(0xE1, 0xF5, 0xEE), Color.FromRgb(0x0F, 0x6E, 0x56), Color.FromRgb(0xD9, 0xDE, 0xE5)),
                // 指摘を出した人の番。★で目に入れる。
                "修正済み" => ("★修正済み　見てください", Color.FromRgb(0xEA, 0xF3, 0xDE), Color.FromRgb(0x3B, 0x6D, 0x11), Color.FromRgb(0x63, 0x99, 0x22)),
                "直しています" => ("直しています", Color.FromRgb(0xFA, 0xEE, 0xDA), Color.FromRgb(0x85, 0x4F, 0x0B), Color.FromRgb(0xEF, 0x9F, 0x27)),
                "改善案が出ました" => ("★改善案が出ました", Color.FromRgb(0xEE, 0xED, 0xFE), Color.FromRgb(0x53, 0x4A, 0xB7), Color.FromRgb(0x7F, 0x77, 0xDD)),
                "確認してください" => ("★確認してください", Color.FromRgb(0xFA, 0xEE, 0xDA), Color.FromRgb(0x85, 0x4F, 0x0B), Color.FromRgb(0xEF, 0x9F, 0x27)),
                "担当者が対応中" => ("担当者が直しています…", Color.FromRgb(0xE6, 0xF1, 0xFB), Color.FromRgb(0x18, 0x5F, 0xA5), Color.FromRgb(0x37, 0x8A, 0xDD)),
                "見送り" => ("見送り", Color.FromRgb(0xF1, 0xEF, 0xE8), Color.FromRgb(0x5F, 0x5E, 0x5A), Color.FromRgb(0xD9, 0xDE, 0xE5)),
                "指摘なし" => ("指摘なし", Color.FromRgb(0xF1, 0xEF, 0xE8), Color.FromRgb(0x5F, 0x5E, 0x5A), Color.FromRgb(0xD9, 0xDE, 0xE5)),
                _ => ("担当者が未対応", Color.FromRgb(0xFC, 0xEB, 0xEB), Color.FromRgb(0xA3, 0x2D, 0x2D), Color.FromRgb(0xE2, 0x4B, 0x4A)),
            };
        }

        // 担当者へ「この案でやってください」と伝える
        private void Order(string id, int no)
        {
            try
            {
                // The book is loaded fresh instead of reusing what Draw loaded, so the change is
                // applied to the latest saved data.
                var book = ScreenReportBook.Load(folder);
                // Approve returns false when the report id or note number is no longer found. The
                // list is then redrawn to show what is actually there, and nothing is saved.
                if (!book.Approve(id, no))
                {
                    TellText.Text = "★その指摘が見つかりませんでした。読み直します。";
                    Draw();
                    return;
                }
                // A save that still fails after the retries throws into the catch below, which
                // shows the error. In that case no redraw happens.
                SaveWithRetry(book);
                TellText.Text = "★担当者へ「この案でやってください」と伝えました。直し終えたら「修正済み」になります。";
                Draw();
            }
            catch (Exception ex)
            {
                TellText.Text = "★伝えられませんでした：" + ex.Message;
            }
        }

        private void Mark(string id, int no, bool checkedByBoss)
        {
            try
            {
                // Like Order, this loads the current book, changes one note, saves, and then
                // redraws.
                var book = ScreenReportBook.Load(folder);
                if (!book.Check(id, no, checkedByBoss))
                {
                    TellText.Text = "★その指摘が見つかりませんでした。読み直します。";
                    Draw();
                    return;
                }
                SaveWithRetry(book);
                // The same message is shown whether the box was ticked or cleared.
                TellText.Text = "★「済」にできるのは確認者のチェックだけです。担当者は「直しました」までしか進められません。";
                Draw();
            }
            catch (Exception ex)
            {
                TellText.Text = "★書き込めませんでした：" + ex.Message;
            }
        }

        // 保存に失敗したときは、間をおいてもう一度
        private void SaveWithRetry(ScreenReportBook book)
        {
            // The first two IOExceptions wait 150 ms and then 300 ms before trying again. The
            // third failure no longer matches the filter and is thrown to the caller, so there are
            // three attempts in all. Any other exception type is thrown at once.
            for (int i = 0; ; i++)
            {
                try { book.Save(folder); return; }
                catch (IOException) when (i < 2) { Thread.Sleep(150 * (i + 1)); }
            }
        }
    }
}
