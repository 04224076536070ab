/*
 * Collects a new request (what to ask, a rank code built from importance and priority, a due date
 * and an optional assignee) and shows how loaded the chosen person already is before the request
 * is sent. Choosing a person calls ShowLoad, which takes one PersonLoad summary and draws it as
 * count cards, a week grid and the open items between the requester and that person. It also
 * recomputes OverLimit. Ask_Click runs the same TaskLimit.CheckBeforeAdd rules that ShowRankHint
 * previews, then asks for confirmation. It closes with DialogResult true only when confirmed. The
 * public properties carry the entered values out of the window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using BriveNix.Core;
using AltaRo;
using JalvoVo;
using ProgressBoard.Application.Shell;
using ProgressBoard.Views.Common;

namespace ProgressBoard;

/// <summary>
/// タスク依頼画面。
///
/// 依頼を作ると「担当の手のふさがり具合」がその場でわかる。頼む側が相手の予定を見て
/// 頼めるので、後から「実はいっぱいで」と戻される手戻りを防ぐ。
///
/// この画面で困ったことを AI に相談でき、相談しても窓は閉じない。
/// </summary>
public partial class AskWindow : Window
{
    /// <summary>
    /// The board passed to PersonLoad and TaskLimit for every load and open-item lookup.
    /// </summary>
    private readonly BoardData data;
    private readonly string me;
    /// <summary>
    /// Never null after construction, because a null argument is replaced by an empty array.
    /// </summary>
    private readonly IReadOnlyList<CalendarEvent> events;

    public string Subject { get; private set; } = "";
    public string Person { get; private set; } = "";
    /// <summary>
    /// True only when a person is chosen and LeftWithMe is zero or less. It is recomputed on each
    /// ShowLoad, so it reflects the last selected person.
    /// </summary>
    public bool OverLimit { get; private set; }
    /// <summary>
    /// The code from ChosenRank, or empty when importance or priority is not selected.
    /// </summary>
    public string TaskRank { get; private set; } = "";

    /// <summary>空なら期限を定めずに頼む。</summary>
    public string DueDate { get; private set; } = "";

    public AskWindow(BoardData data, string me, IReadOnlyList<CalendarEvent> events)
    {
        InitializeComponent();
        ScreenControlBinder.Set(PersonBox, "F-SCR-021-0");
        ScreenControlBinder.Set(SubjectBox, "F-SCR-021-1");
        ScreenControlBinder.Set(AskButton, "CTRL-SCR-021-003");
        ScreenControlBinder.Set(OpenTaskButton, "CTRL-SCR-021-004");
        ScreenControlBinder.Set(ProgressButton, "TASK-PROGRESS-SCR-021");
        ScreenControlBinder.Set(AiButton, "AI-SCR-021");
        // The cancel control is bound through the window-wide Bind call under the キャンセル key, not
        // by field.
        ScreenControlBinder.Bind(this, new Dictionary<string, string> { ["キャンセル"] = "CTRL-SCR-021-005" });
        // The lambda defers reading MainWindow.CurrentPerson until the improve buttons need it,
        // instead of fixing it at construction.
        ImproveButtons.AttachTo(this, "プロジェクト管理", "お願い", () => MainWindow.CurrentPerson);
        this.data = data;
        this.me = me;
        this.events = events ?? Array.Empty<CalendarEvent>();
        SubText.Text = me + " として頼みます。相手を選ぶと、その人の手のふさがり具合と1週間の予定が出ます。";

        // The person list is filled before ShowLoad, so selection events only start after the
        // first draw.
        foreach (var p in PersonLoad.People(data)) PersonBox.Items.Add(p);
        // Draws the no-person state (empty panels, prompts, OverLimit false) before any selection
        // happens.
        ShowLoad("");
        SubjectBox.Focus();
    }
    /// <summary>
    /// A cleared selection yields "", which goes down the same no-person path as the initial draw.
    /// </summary>
    private void Person_Changed(object sender, SelectionChangedEventArgs e)
        => ShowLoad(PersonBox.SelectedItem?.ToString() ?? "");

    private void Rank_Changed(object sender, SelectionChangedEventArgs e) => ShowRankHint();

    /// <summary>
    /// 選んでいる区分・期限が「あなた・先輩の区分上限・1か月以内」を超えていたら、置き換える
    /// 区分の候補や期限の緩和案を欄のわきに出す。出さないと、押すと食らう「拒否理由」が先回り
    /// され、区分も期限も変えずに断られる。へたに最速側へ合わせられるより、行き先を見せるほうが
    /// 守れる。
    /// </summary>
    private void ShowRankHint()
    {
        if (RankHintText == null) return; // 初期化中

        // This is the same check Ask_Click applies, so the hint lists the reasons a press would be
        // refused. The ?. guards cover events fired before every control exists.
        var reasons = TaskLimit.CheckBeforeAdd(SubjectBox?.Text ?? "", ChosenRank(), ChosenDue());
        // 頼んでいる内容は入力欄で見えているので、ここでは除く
        reasons.RemoveAll(x => x.Contains("何を頼むか"));
        // An empty list gives a green line naming the chosen code and date. Otherwise the reasons
        // are joined with a full-width space and shown in red.
        RankHintText.Text = reasons.Count == 0
            ? $"区分 {ChosenRank()}　期限 {ChosenDue()}　決まりました。"
            : string.Join("　", reasons);
        RankHintText.Foreground = Paint(reasons.Count == 0 ? "#0F6E56" : "#B42323");
    }

    /// <summary>選んでいる重要度+優先順位を区分コードへ（Rank として保存するのはこのコード）。</summary>
    private string ChosenRank()
    {
        var imp = (ImportanceBox?.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "";
        // A missing or non-numeric priority tag leaves p at 0.
        int.TryParse((PriorityBox?.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "0", out var p);
        // Both parts are required, so importance chosen with no priority returns "" rather than a
        // partial code.
        return imp.Length > 0 && p > 0 ? Rank.Code(imp, p) : "";
    }

    /// <summary>期限の選び方（今日から）を、期限の日付（yyyy-MM-dd）へ。「つけない」は空。</summary>
    private string ChosenDue()
    {
        var tag = (DueBox?.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "";
        // A tag that is not a number, as on the "none" option, means no due date and returns "".
        if (!int.TryParse(tag, out var days)) return "";
        // The tag is a day offset from today. For example, tag 7 gives today plus seven days in
        // yyyy-MM-dd form.
        return DateTime.Today.AddDays(days).ToString("yyyy-MM-dd");
    }
    /// <summary>「登録済みを開く」が押されたときだけ true。画面を編集へ切り替える合図で、依頼そのものではない。</summary>
    public bool OpenTaskRequested { get; private set; }

    /// <summary>
    /// Only HintText changes. Nothing is stored and DialogResult is untouched, so the window stays
    /// open.
    /// </summary>
    private void AiChatSend_Click(object sender, RoutedEventArgs e)
    {
        // 依頼を行わない相談入力。
        HintText.Text = string.IsNullOrWhiteSpace(AiChatInput.Text)
            ? "AIへの質問を入力してください。" : "依頼内容のAI相談を受け付けました。";
    }
    private void AiWorkspaceOpen_Click(object sender, RoutedEventArgs e)
    {
        HintText.Text = string.IsNullOrWhiteSpace(AiWorkspaceInput.Text)
            ? "AI作業内容を入力してください。" : "AIワークスペースを開きます。";
    }

    private void ShowLoad(string person)
    {
        // One summary, computed against today, feeds every panel below so they agree with each
        // other.
        var l = PersonLoad.Of(data, events, person, me, DateTime.Today);
        LoadText.Text = l.Line;
        LoadText.Foreground = Paint(l.IsBusy ? "#B42323" : "#1B2430");
        LeftText.Text = l.LeftLine;
        LoadBox.BorderBrush = Paint(l.IsBusy ? "#E8B4B4" : "#E1E5EA");

        // Each helper clears its own panel first, so switching person never stacks old content.
        ShowNumbers(l);
        ShowWeek(l);
        ShowOpen(person);

        // OverLimit is not read by Ask_Click, so an over-limit person can still be asked. The hint
        // below tells the user the request then waits for the admin.
        OverLimit = l.Person.Length > 0 && l.LeftWithMe <= 0;

        // 利用者ならここで止めない――依頼できるものを止めないが、判断者に通すぶん、かわりに1件を止める旨を明示する
        HintText.Text = l.Person.Length == 0
            ? "相手を決めずに作ることもできます（あとで決められます）。"
            : OverLimit
                ? $"このまま頼むと、{TaskLimit.AdminName()}の判断を待つことになります。" + $"　{TaskLimit.AdminName()}が通すときは、かわりに1件を止めます。"
                : "そのまま「この内容で頼む」を押してください。";
    }

    /// <summary>件数を見出しと気づきで。まず「いくつあるか」の声に答える。</summary>
    private void ShowNumbers(PersonLoad.Summary l)
    {
        NumberPanel.Children.Clear();
        if (l.Person.Length == 0) return;
        // Open and WithMe turn red at TaskLimit.Limit or above. The other counts turn red at any
        // nonzero value.
        Num("かかえている", l.Open, l.Open >= TaskLimit.Limit);
        Num("急ぎ", l.Urgent, l.Urgent > 0);
        Num("期限切れ", l.Overdue, l.Overdue > 0);
        Num("返事待ち", l.WaitingReply, l.WaitingReply > 0);
        Num("あなたと", l.WithMe, l.WithMe >= TaskLimit.Limit);
    }

    /// <summary>件数ひとつを札にして並べる。気にかけるべきものは赤くする。</summary>
    private void Num(string label, int value, bool warn)
    {
        // Each card is a border holding a small label over a large bold number, with colours
        // picked by warn.
        NumberPanel.Children.Add(new Border
        {
            Background = Paint(warn ? "#FDECEC" : "#F4F6F9"),
            BorderBrush = Paint(warn ? "#E8B4B4" : "#E1E5EA"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(14, 8, 14, 8),
            Margin = new Thickness(0, 0, 8, 0),
            Child = new StackPanel
            {
                Children =
                {
                    new TextBlock { Text = label, FontSize = 11, Foreground = Paint("#69727E") },
                    new TextBlock
                    {
                        Text = value.ToString(), FontSize = 20,
                        FontWeight = System.Windows.FontWeights.Bold,
                        Foreground = Paint(warn ? "#B42323" : "#1B2430"),
                    },
                },
            },
        });
    }

    /// <summary>この1週間に何件あるかを見えるようにする。最も混む日を示して、そこを避けさせる。</summary>
    private void ShowWeek(PersonLoad.Summary l)
    {
        // Children, columns and rows are all cleared because the grid is rebuilt from scratch for
        // each person.
        WeekGrid.Children.Clear();
        WeekGrid.ColumnDefinitions.Clear();
        WeekGrid.RowDefinitions.Clear();
        if (l.Person.Length == 0) { WeekHint.Text = "相手を選ぶと、その人の予定が出ます。"; return; }

        // Row 0 holds the date headers and row 1 holds the count cells.
        WeekGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        WeekGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        int max = 0;
        // One column is added per entry in l.Week. The day count is not fixed here.
        for (int i = 0; i < l.Week.Count; i++)
        {
            var d = l.Week[i];
            // max tracks the busiest day for the hint text after the loop.
            if (d.Count > max) max = d.Count;
            WeekGrid.ColumnDefinitions.Add(new ColumnDefinition());

            var head = new TextBlock
            {
                Text = $"{d.Date:M/d}（{"日月火水木金土"[(int)d.Date.DayOfWeek]}）",
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                FontSize = 12, Margin = new Thickness(0, 0, 0, 6),
                FontWeight = d.IsToday ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal,
                Foreground = Paint(d.IsToday ? "#B42323" : d.IsWeekend ? "#9AA4B1" : "#4B5563"),
            };
            System.Windows.Controls.Grid.SetColumn(head, i);
            WeekGrid.Children.Add(head);

            var cell = new Border
            {
                Background = Paint(d.Count == 0 ? "#F4F6F9" : d.Count >= 3 ? "#FDECEC" : "#E7F1FA"),
                BorderBrush = Paint(d.IsToday ? "#B42323" : "#E1E5EA"),
                BorderThickness = new Thickness(d.IsToday ? 2 : 1),
                CornerRadius = new CornerRadius(6), Margin = new Thickness(2),
                Padding = new Thickness(0, 12, 0, 12),
                Child = new TextBlock
                {
                    Text = d.Count == 0 ? "―" : $"{d.Count} 件",
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    FontWeight = d.Count >= 3 ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal,
                    Foreground = Paint(d.Count >= 3 ? "#B42323" : "#1B2430"),
                },
            };
            System.Windows.Controls.Grid.SetRow(cell, 1);
            System.Windows.Controls.Grid.SetColumn(cell, i);
            WeekGrid.Children.Add(cell);
        }

        // A max of 0 means every day in the week was empty.
        WeekHint.Text = max == 0
            ? $"この1週間、{l.Person} さんに予定は入っていません。"
            : $"いちばん立て込んでいる日は {max} 件です。空いている日に合わせて頼むと、早く返ってきます。";
    }
    /// <summary>この人が抱えているものを出す。手戻りは「知らなかった」から起きるので、見せておく。</summary>
    private void ShowOpen(string person)
    {
        OpenPanel.Children.Clear();
        // With no person, the title is hidden and the list stays empty.
        if (person.Length == 0) { OpenTitle.Visibility = System.Windows.Visibility.Collapsed; return; }

        OpenTitle.Visibility = System.Windows.Visibility.Visible;
        // Only items between the requester and this person are listed, not everything the person
        // holds.
        var open = TaskLimit.OpenBetween(data, me, person);
        if (open.Count == 0)
        {
            OpenPanel.Children.Add(new TextBlock
            {
                Text = "この人との間に、片付いていないものはありません。",
                Foreground = Paint("#69727E"), TextWrapping = System.Windows.TextWrapping.Wrap,
            });
            return;
        }
        // At most TaskLimit.Limit lines are shown.
        foreach (var t in open.Take(TaskLimit.Limit))
        {
            var left = Rank.DaysLeft(t.DueDate, DateTime.Today);
            // A negative day count marks the item overdue. For example, -2 turns the line red and
            // appends 過ぎています.
            bool late = left is < 0;
            OpenPanel.Children.Add(new TextBlock
            {
                Text = "・" + t.Subject + (t.Rank.Length > 0 ? "　" + t.Rank : "")
                       + (t.DueDate.Length > 0 ? "　期限 " + t.DueDate : "")
                       + (late ? "　過ぎています" : ""),
                Foreground = Paint(late ? "#B42323" : "#4B5563"),
                TextWrapping = System.Windows.TextWrapping.Wrap,
                Margin = new Thickness(0, 2, 0, 0),
            });
        }
    }

    private void Ask_Click(object sender, RoutedEventArgs e)
    {
        // The properties are set before validation, so they keep the entered values even when the
        // request is refused.
        Subject = SubjectBox.Text?.Trim() ?? "";
        TaskRank = ChosenRank();
        DueDate = ChosenDue();

        // ここで通っていないと、依頼だけ作られて予定=期限に載らない。押した後で戻されると、
        // たいてい一つ超えているだけでも「何が超えたか」の手がかりもなく担当越しの往復になる
        var refuse = TaskLimit.CheckBeforeAdd(Subject, TaskRank, DueDate);
        // A refusal shows every reason in the hint and leaves the window open.
        if (refuse.Count > 0)
        {
            HintText.Text = string.Join("　", refuse);
            // Focus moves back to the subject box only when the subject was empty.
            if (Subject.Length == 0) SubjectBox.Focus();
            return;
        }
        // Typed text in the person box wins over the selected item. An empty result means the
        // request has no assignee.
        Person = (PersonBox.Text ?? PersonBox.SelectedItem?.ToString() ?? "").Trim();

        // 依頼実行の直前ダイアログ
        var confirm = new MessageDialogWindow(new MessageDialogViewModel
        {
            Title = "タスク依頼の確認",
            Message = $"依頼先：{(Person.Length == 0 ? "未定" : Person)}\n依頼内容：{Subject}\n区分：{TaskRank}\n期限：{DueDate}\n\nこの内容で同じTask IDへ依頼を作成します。",
            ButtonSet = ["依頼する", "キャンセル"]
        }) { Owner = this };
        confirm.ShowDialog();
        // Setting DialogResult closes the window. Cancelling the confirmation leaves it open with
        // the inputs intact.
        if (confirm.DataContext is MessageDialogViewModel result && result.Result == "依頼する")
        {
            DialogResult = true;
        }
    }
    private void OpenTask_Click(object sender, RoutedEventArgs e)
    {
        // The flag is set before DialogResult false closes the window, which separates this exit
        // from a plain cancel.
        OpenTaskRequested = true;
        DialogResult = false;
    }

    private void Ai_Click(object sender, RoutedEventArgs e)
    {
        // An informational dialog only. No inputs or properties change.
        var result = new MessageDialogWindow(new MessageDialogViewModel
        {
            Title = "タスク依頼のAI相談",
            Message = "依頼内容の整理を支援します。AIが利用できない場合も入力内容とタスクは変更しません。",
            ButtonSet = ["閉じる"]
        }) { Owner = this };
        result.ShowDialog();
    }

    /// <summary>
    /// Parses a #RRGGBB string into a new brush on each call.
    /// </summary>
    private static System.Windows.Media.SolidColorBrush Paint(string hex)
        => (System.Windows.Media.SolidColorBrush)new System.Windows.Media.BrushConverter().ConvertFromString(hex);
}
