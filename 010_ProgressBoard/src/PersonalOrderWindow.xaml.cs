/*
 * A WPF window that lets one person put project names into their own ranked list and then write
 * that list back to a shared PersonalOrder. The constructor copies the full project list and seeds
 * the working list from the person's saved order. Every change to the working list or to the
 * selection is followed by a full redraw through Show. Add, Remove and Swap change only the
 * in-memory list; nothing reaches PersonalOrder until Save_Click rebuilds the person's entries.
 * The remaining buttons raise events for the owner to handle, passing the input text where there
 * is one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using JalvoVo;

namespace ProgressBoard;

/// <summary>
/// 個人ごとの、プロジェクト一覧の並び方。
///
/// 自分の並びは上から10個までを、上下ボタンで自分で整える。
/// 右に並ぶ残りのプロジェクトは、選んで［◀ 入れる］で自分の並びに加えられる。
/// </summary>
public partial class PersonalOrderWindow : Window
{
    private readonly PersonalOrder order;
    private readonly string person;
    private readonly List<string> allProjects;

    /// <summary>
    /// Working order with index 0 as rank 1. In the two selection fields an empty string means
    /// nothing is selected, and a pick on one side always clears the other side.
    /// </summary>
    private List<string> mine = [];
    private string selectedMine = "";
    private string selectedRest = "";

    public bool Saved { get; private set; }

    /// <summary>
    /// The window only raises these events; the subscriber does the work. The AI events pass the
    /// raw text box contents, which may be empty.
    /// </summary>
    public event EventHandler? ReturnProjectsRequested;
    public event EventHandler? OpenProjectsRequested;
    public event EventHandler<string>? AiChatSendRequested;
    public event EventHandler<string>? AiWorkspaceOpenRequested;

    public PersonalOrderWindow(PersonalOrder order, string person, IEnumerable<string> allProjects)
    {
        this.order = order;
        this.person = person;
        // Materialized once so Show and Save_Click can enumerate it repeatedly and so the Contains
        // filters work against a list.
        this.allProjects = [.. allProjects];

        InitializeComponent();
        ImproveButtons.AttachTo(this, "プロジェクト管理", "個人の並び",
            () => MainWindow.CurrentPerson);

        TitleText.Text = $"自分の並びを決める　－　{person} さん";
        SubText.Text = $"左が自分の並びです。上から {PersonalOrder.Maximum} 個まで。"
            + "▲▼で上下に動かせます。★ほかの人の並びは変わりません。";

        // Keeps the saved names in their saved order but drops any that are not in the current
        // project list.
        mine = [.. order.Of(person).Where(this.allProjects.Contains)];
        Show();
    }

    private void Show()
    {
        MyListTitle.Text = $"自分の並び（{mine.Count} / {PersonalOrder.Maximum} 個）";
        MyListPanel.Children.Clear();
        for (var index = 0; index < mine.Count; index++)
        {
            // A per-iteration copy for the click lambdas, since a for loop's index variable is
            // shared and every handler would otherwise see the final value.
            var position = index;
            var name = mine[index];
            var row = new Grid { Margin = new Thickness(0, 0, 0, 6) };
            // Columns are rank badge, name, ▲ and ▼; a width of 0 marks the name column as
            // star-sized to take the remaining width.
            foreach (var width in new[] { 46.0, 0.0, 36.0, 36.0 })
            {
                row.ColumnDefinitions.Add(new ColumnDefinition
                {
                    Width = width == 0 ? new GridLength(1, GridUnitType.Star) : new GridLength(width)
                });
            }

            row.Children.Add(new Border
            {
                Background = (Brush)FindResource("Brand"), CornerRadius = new CornerRadius(11),
                Padding = new Thickness(0, 3, 0, 3), VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = $"{position + 1} 位", Foreground = Brushes.White,
                    FontWeight = FontWeights.Bold, FontSize = 12, HorizontalAlignment = HorizontalAlignment.Center
                }
            });
            var pick = new Button
            {
                Content = new TextBlock { Text = name, TextTrimming = TextTrimming.CharacterEllipsis },
                Style = (Style)FindResource("BrilevioButton"),
                Background = (Brush)FindResource(name == selectedMine ? "BrandLight" : "CardBg"),
                HorizontalContentAlignment = HorizontalAlignment.Left, Margin = new Thickness(8, 0, 8, 0),
            };
            pick.Click += (_, _) => { selectedMine = name; selectedRest = ""; Show(); };
            Grid.SetColumn(pick, 1);
            row.Children.Add(pick);
            // Up is disabled on the first row and down on the last, so Swap never receives an
            // index outside the list.
            var up = new Button { Content = "▲", Style = (Style)FindResource("BrilevioButton"), IsEnabled = position > 0 };
            up.Click += (_, _) => Swap(position, position - 1);
            Grid.SetColumn(up, 2);
            row.Children.Add(up);
            var down = new Button
            {
                Content = "▼", Style = (Style)FindResource("BrilevioButton"),
                IsEnabled = position < mine.Count - 1, Margin = new Thickness(4, 0, 0, 0),
            };
            down.Click += (_, _) => Swap(position, position + 1);
            Grid.SetColumn(down, 3);
            row.Children.Add(down);
            MyListPanel.Children.Add(row);
        }
        if (mine.Count == 0)
        {
            MyListPanel.Children.Add(new TextBlock
            {
                Text = "まだ1つも入れていません。右から選んで［◀ 入れる］を押してください。",
                Foreground = (Brush)FindResource("InkSub"), TextWrapping = TextWrapping.Wrap
            });
        }

        RestPanel.Children.Clear();
        // The right side shows every project not yet chosen, in the order of allProjects, so a
        // name can never appear on both sides.
        foreach (var name in allProjects.Where(x => !mine.Contains(x)))
        {
            var pick = new Button
            {
                Content = new TextBlock { Text = name, TextTrimming = TextTrimming.CharacterEllipsis },
                Style = (Style)FindResource("BrilevioButton"),
                Background = (Brush)FindResource(name == selectedRest ? "BrandLight" : "CardBg"),
                HorizontalContentAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 6),
            };
            pick.Click += (_, _) => { selectedRest = name; selectedMine = ""; Show(); };
            RestPanel.Children.Add(pick);
        }
    }

    /// <summary>
    /// For example, with A, B, C, pressing ▼ on row 0 calls Swap(0, 1) and gives B, A, C.
    /// selectedMine becomes mine[1], which is A, so the highlight follows the moved item.
    /// </summary>
    private void Swap(int a, int b)
    {
        (mine[a], mine[b]) = (mine[b], mine[a]);
        selectedMine = mine[b];
        Show();
    }

    private void Add_Click(object sender, RoutedEventArgs e)
    {
        if (selectedRest.Length == 0) { Tell("右から、入れたいプロジェクトを選んでください。", true); return; }
        // The limit is enforced only here; a list seeded in the constructor is not trimmed.
        if (mine.Count >= PersonalOrder.Maximum)
        {
            Tell($"★{PersonalOrder.Maximum} 個までです。どれかを外してから入れてください。", true);
            return;
        }
        // The new name goes to the bottom and becomes the left selection, ready for ▲.
        mine.Add(selectedRest);
        selectedMine = selectedRest; selectedRest = "";
        Show(); Tell("");
    }

    private void Remove_Click(object sender, RoutedEventArgs e)
    {
        if (selectedMine.Length == 0) { Tell("左から、外したいプロジェクトを選んでください。", true); return; }
        // Removal by value is enough because the right list never offers a name already in mine.
        mine.Remove(selectedMine);
        selectedMine = ""; Show(); Tell("");
    }

    private void ReturnProjects_Click(object sender, RoutedEventArgs e)
    {
        ReturnProjectsRequested?.Invoke(this, EventArgs.Empty);
        Close();
    }

    private void OpenProjects_Click(object sender, RoutedEventArgs e)
        => OpenProjectsRequested?.Invoke(this, EventArgs.Empty);

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void AiChatSend_Click(object sender, RoutedEventArgs e)
        => AiChatSendRequested?.Invoke(this, AiChatInput.Text);

    private void AiWorkspaceOpen_Click(object sender, RoutedEventArgs e)
        => AiWorkspaceOpenRequested?.Invoke(this, AiWorkspaceInput.Text);

    /// <summary>自分の並びは入れ替え（個人専用に置き換える）。
    /// ほかの人の並びは変わらない。</summary>
    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // Clears the person's entries for the empty name and for every known project before
        // rebuilding. With A, B, C, the loop below calls MoveToTop for C, then B, then A, which
        // leaves A, B, C.
        order.Remove(person, "");
        foreach (var name in allProjects) order.Remove(person, name);

        // 上にあるものが先に来るよう、下から詰めていく（MoveToTop は先頭に置く）。
        for (var index = mine.Count - 1; index >= 0; index--) order.MoveToTop(person, mine[index]);

        order.Save();
        // Stays true for the rest of the window's life, even if the list is edited again without
        // saving.
        Saved = true;
        Tell($"保存しました（{System.DateTime.Now:HH:mm:ss}）");
    }

    /// <summary>
    /// An empty message clears the status line. The warning flag only chooses the NgInk brush over
    /// OkInk.
    /// </summary>
    private void Tell(string message, bool warning = false)
    {
        StatusText.Text = message;
        StatusText.Foreground = (Brush)FindResource(warning ? "NgInk" : "OkInk");
    }
}
