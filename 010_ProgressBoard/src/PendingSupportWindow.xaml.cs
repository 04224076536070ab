/*
 * Lets the user pick one date and stamp it, as the next support date, on any of the pending tasks
 * that PendingSupport proposes. The constructor fixes today's date, the step settings and the
 * folder, then 出す fetches the assessment from PendingSupport.調べる. 出す fills three areas: items that
 * cannot be deferred, checkable proposal rows, and responsible L・M・S tasks. Each 行 calls back
 * 選んだ数を出す when its box changes. Apply_Click hands date-stamped copies of the checked proposals to
 * PendingSupport.入れる and keeps the result in 入れた件数.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace ProgressBoard;

/// <summary>★次回対応日を、あらかじめ入れます。</summary>
/// <remarks>
/// [PD-049]「対応日を先に決める」の入口。
/// </remarks>
public partial class PendingSupportWindow : Window
{
    readonly BoardData 板;
    readonly string 人;
    readonly DateTime 今日;
    readonly ProgressStepSettings 段;
    readonly string 置き場;

    /// <summary>
    /// Set only by Apply_Click; it stays 0 if the window is closed or the confirmation is
    /// cancelled, so the opener can read it after the window closes.
    /// </summary>
    public int 入れた件数 { get; private set; }

    public PendingSupportWindow(BoardData 板, string 人, DateTime? 今日 = null,
        PendingSupport.決まり? 決め = null, ProgressStepSettings? 段 = null, string? 置き場 = null)
    {
        this.板 = 板; this.人 = 人;
        // Only the date part is kept, so a passed-in time of day never shifts tomorrow's default
        // or the date handed to PendingSupport.
        this.今日 = (今日 ?? DateTime.Today).Date;
        this.段 = 段 ?? new ProgressStepSettings();
        this.置き場 = 置き場 ?? ".";

        InitializeComponent();
        // Defaults the picker to tomorrow; Apply_Click falls back to the same day if the picker is
        // left empty.
        NextDateBox.SelectedDate = this.今日.AddDays(1);
        出す(決め);
        JalvoVo.ImproveButtons.AttachTo(this, "プロジェクト管理", "対応日をまとめて決める", () => MainWindow.CurrentPerson);
    }

    /// <summary>いま動かせないものは、はっきり先に出します。</summary>
    void 出す(PendingSupport.決まり? 決め)
    {
        var 見立て = PendingSupport.調べる(板, 人, 今日, 決め);

        LeadText.Text =
            $"いま、あなたの未対応は {見立て.未対応の数} 件です。" +
            "★手のあいている日に、あらかじめ入れておくと、たまりません。" +
            "★決めるのはあなたです。よければチェックを付けて［この日で決める］を押してください。";

        if (見立て.いますぐ必要なもの.Count > 0)
        {
            LateBox.Visibility = Visibility.Visible;
            {
                // どうして動かせないか、件数を横に並べます。★区分は PendingSupport が決めたそのままにします（PS-001）。
                int 遅れ = 見立て.いますぐ必要なもの.Count(x => x.わけ == PendingSupport.動かせないわけ.期限切れ);
                int 緊急 = 見立て.いますぐ必要なもの.Count(x => x.わけ == PendingSupport.動かせないわけ.緊急);
                int 期限 = 見立て.いますぐ必要なもの.Count(x => x.わけ == PendingSupport.動かせないわけ.プッシュ);
                var わけ = new List<string>();
                // Only non-zero reasons are listed, so 2 overdue and 1 urgent give "期限切れ 2 件／緊急 1
                // 件"; items with any other reason count toward the total but not the parentheses.
                if (遅れ > 0) わけ.Add($"期限切れ {遅れ} 件");
                if (緊急 > 0) わけ.Add($"緊急 {緊急} 件");
                if (期限 > 0) わけ.Add($"プッシュ {期限} 件");
                LateTitle.Text =
                    $"★いますぐ対応が必要なもの　{見立て.いますぐ必要なもの.Count} 件" +
                    $"（{string.Join("／", わけ)}）";
            }
            {
                var 一覧 = new StackPanel();
                // Urgent items sort first, push second, and all others, overdue included, last;
                // within a group the most days past come first, and only the first 10 are listed.
                foreach (var x in 見立て.いますぐ必要なもの
                    .OrderBy(x => x.わけ switch
                    {
                        PendingSupport.動かせないわけ.緊急 => 0,
                        PendingSupport.動かせないわけ.プッシュ => 1,
                        _ => 2,
                    })
                    .ThenByDescending(x => x.何日過ぎたか).Take(10))
                {
                    一覧.Children.Add(new TextBlock
                    {
                        Text = $"　・{x.案件.Name}　{x.タスク.Subject}　{x.言葉}",
                        TextWrapping = System.Windows.TextWrapping.Wrap,
                        Margin = new Thickness(0, 2, 0, 2),
                    });
                }
                // With 13 items, 10 lines are listed and this adds "… ほか 3 件".
                if (見立て.いますぐ必要なもの.Count > 10)
                    一覧.Children.Add(new TextBlock
                    {
                        Text = $"　… ほか {見立て.いますぐ必要なもの.Count - 10} 件",
                        Margin = new Thickness(0, 2, 0, 2),
                    });
                // The panel is wrapped in a one-element array so the list shows it as its single
                // item.
                LateList.ItemsSource = new[] { 一覧 };
            }
        }

        // Each row gets 選んだ数を出す as its callback so ticking one box refreshes the count; rows start
        // checked.
        ぜんぶ = 見立て.提案たち.Select(x => new 行 { 中身 = x, 変わったら = 選んだ数を出す }).ToList();
        Rows.ItemsSource = ぜんぶ;

        SummaryText.Text = 見立て.声をかけるか
            ? $"手のあいた日に入れられるもの：{ぜんぶ.Count} 件"
            : $"未対応は {見立て.未対応の数} 件です。まだ、ためこんでいません。";
        // Blank when there are proposals; otherwise it points the user to the urgent box if that
        // box has items.
        EmptyText.Text = ぜんぶ.Count > 0
            ? ""
            : 見立て.いますぐ必要なもの.Count > 0
                ? "★入れられるものはありません。まず、上の「いますぐ対応が必要なもの」を片づけてください。"
                : "★いまは、入れるものがありません。";
        // Needed here because rows start checked but no setter fires when they are created.
        選んだ数を出す();

        // [PS-004] L・M・S は、責任者として開いているものを下の欄に出します。
        LMSを出す();
    }

    /// <summary>L・M・S タスクは自分が責任者として開いているものだけを出します。</summary>
    void LMSを出す()
    {
        // Cleared first so a repeated call does not stack duplicate buttons.
        LmsList.Children.Clear();
        IReadOnlyList<MyInboxHierarchy.Item> LMS;
        try
        {
            // Uses ProgressStepSettings.Default() when the given settings have no steps, and an
            // empty project list when Projects is null.
            LMS = MyInboxHierarchy.ResponsibleOpen(板.Projects ?? new(), 段.Steps.Count > 0 ? 段 : ProgressStepSettings.Default(), 人, 今日);
        }
        catch (Exception)
        {
            // 表示用の補助。読めないL・M・Sはこの欄を止めません。
            LMS = Array.Empty<MyInboxHierarchy.Item>();
        }
        // An empty result, including one caused by the exception above, hides the box.
        if (LMS.Count == 0) { LmsBox.Visibility = Visibility.Collapsed; return; }

        LmsBox.Visibility = Visibility.Visible;
        // [LMS-001] 期限を過ぎたものは、動かせません。その数を上に出します。
        var 期限切れ数 = LMS.Count(x => x.Days is < 0);
        LmsTitle.Text = $"L・M・S タスク（責任者）：{LMS.Count} 件"
            + (期限切れ数 > 0 ? $"　★うち {期限切れ数} 件は期限切れ（動かせません）" : "")
            + "　押すとその画面を開きます。";
        // At most 30 buttons are made, while the title shows the full count.
        foreach (var x in LMS.Take(30))
        {
            var b = new Button
            {
                Content = $"{x.Project.Name}／{x.Title}　{x.Text}",
                Margin = new System.Windows.Thickness(0, 0, 6, 4),
                Padding = new System.Windows.Thickness(8, 2, 8, 2),
                Tag = x,
            };
            if (TryFindResource("NwsButton") is System.Windows.Style button) b.Style = button;
            b.Click += (_, _) =>
            {
                var 開き方 = PersonalInboxWindow.DefaultHierarchyOpener;
                if (開き方 is not null) { 開き方(x, this); return; }
                ChosenText.Text = "このタスクはメイン画面から開いてください。";
            };
            LmsList.Children.Add(b);
        }
    }

    List<行> ぜんぶ = new();

    void CheckAll_Click(object sender, RoutedEventArgs e) => まとめて(true);
    void UncheckAll_Click(object sender, RoutedEventArgs e) => まとめて(false);

    void まとめて(bool どうする)
    {
        // Each setter that changes a value fires the row callback; the call after the refresh
        // covers the case where no row changed.
        foreach (var x in ぜんぶ) x.入れる = どうする;
        Rows.Items.Refresh();
        選んだ数を出す();
    }

    void 選んだ数を出す()
    {
        int 数 = ぜんぶ.Count(x => x.入れる);
        ChosenText.Text = $"チェックを付けたもの：{数} 件";
        ApplyButton.IsEnabled = 数 > 0;
    }

    void Apply_Click(object sender, RoutedEventArgs e)
    {
        var えらんだ = ぜんぶ.Where(x => x.入れる).ToList();
        if (えらんだ.Count == 0) return;

        if (MessageBox.Show(this,
                $"{えらんだ.Count} 件に、対応日を入れます。よろしいですか。\n\n" +
                "★入れたあとも、1件ずつ変えられます。",
                "対応日を決める", MessageBoxButton.OKCancel, MessageBoxImage.Question)
            != MessageBoxResult.OK)
            return;

        var 日 = (NextDateBox.SelectedDate ?? 今日.AddDays(1)).Date;
        // with makes copies carrying the picked date, so the rows' own proposals keep their
        // suggested date.
        var やること = えらんだ.Select(x => x.中身 with { 入れる日 = 日 });
        入れた件数 = PendingSupport.入れる(やること, 今日);

        MessageBox.Show(this, $"{入れた件数} 件に、対応日を入れました。\n\nカレンダーと線表にも出ます。",
            "対応日を決める", MessageBoxButton.OK, MessageBoxImage.Information);
        Close();
    }

    void Close_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>★開きたいときは、その1件だけ開きます。（PD-052／PD-029＝推移を壊さない）</summary>
    void Task_Click(object sender, RoutedEventArgs e)
    {
        // With no row selected, this falls back to the first L・M・S button, which needs both such a
        // button and a registered opener; otherwise the user is asked to pick a row.
        if (Rows.SelectedItem is not 行 x)
        {
            // [PS-005] 行を選んでいないときは、L・M・S の先頭を開きます。
            if (LmsList.Children.OfType<Button>().FirstOrDefault()?.Tag is MyInboxHierarchy.Item 先頭
                && PersonalInboxWindow.DefaultHierarchyOpener is { } 開き方)
            { 開き方(先頭, this); return; }
            ChosenText.Text = "対象のSタスクを選んでください。";
            return;
        }

        if (App.RefuseLegacyScreen(this)) return;
        var w = App.CreateTaskWindow(x.中身.案件, x.中身.タスク.StepId ?? "", 段, 置き場, x.中身.タスク.Id);
        w.Owner = this;
        w.ShowDialog();
    }

    void Ai_Click(object sender, RoutedEventArgs e) => ChosenText.Text = "次回対応日の決め方をAIへ相談できます。";
    void AiChatSend_Click(object sender, RoutedEventArgs e) => ChosenText.Text = string.IsNullOrWhiteSpace(AiChatInput.Text) ? "AIへの質問を入力してください。" : "AI相談を受け付けました。";
    void AiWorkspaceOpen_Click(object sender, RoutedEventArgs e) => ChosenText.Text = string.IsNullOrWhiteSpace(AiWorkspaceInput.Text) ? "AI作業内容を入力してください。" : "AIワークスペースを開きます。";

    /// <summary>仕事の一行と、入れる日の選び。</summary>
    public sealed class 行 : INotifyPropertyChanged
    {
        public required PendingSupport.提案 中身 { get; init; }

        /// <summary>
        /// Starts true, so every proposal is checked when the window opens.
        /// </summary>
        bool 選んだ = true;
        public bool 入れる
        {
            get => 選んだ;
            // The equality check keeps repeated sets from raising PropertyChanged or calling back;
            // the change notice goes out before the callback.
            set { if (選んだ == value) return; 選んだ = value; PropertyChanged?.Invoke(this, new(nameof(入れる))); 変わったら?.Invoke(); }
        }
        public Action? 変わったら { get; init; }

        public string いつ => 中身.入れる日.ToString("M月d日（ddd）");
        public string 案件名 => 中身.案件.Name;
        public string 件名 => 中身.タスク.Subject;
        public string 期限 => string.IsNullOrWhiteSpace(中身.タスク.DueDate) ? "なし" : 中身.タスク.DueDate;
        public string わけ => 中身.わけ;

        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
