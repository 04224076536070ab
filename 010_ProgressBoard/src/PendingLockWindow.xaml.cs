/*
 * Shows the blocking list from PendingLock.調べる for one person and lets them work through it. 出す
 * recomputes the list in the constructor, after each task window closes and on the recheck button,
 * and it closes the window with 進んでよい true as soon as nothing remains. Opening a row shows the
 * task window for that row's project and task; if that window reports Saved, the 保存する callback is
 * awaited before the list is rebuilt. Quitting closes the window with 進んでよい false.
 */
namespace ProgressBoard;

using System.Collections.Generic;
using System.Linq;
using System.Windows;

/// <summary>
/// 「手を付けない仕事の見張り」に引っかかったとき、担当者の目の前に出す画面。
/// 引っかかった用件を一覧にして、開くとタスクの画面へ送る。返事を保存したら数え直す。
/// </summary>
public partial class PendingLockWindow : Window
{
    readonly BoardData 板;
    readonly string 人;
    readonly string 置き場;
    readonly PendingLockSettings 決め;
    readonly ProgressStepSettings 段;
    readonly System.Func<System.Threading.Tasks.Task> 保存する;

    /// <summary>
    /// Becomes true only when 出す finds nothing to stop for; closing any other way leaves it false.
    /// </summary>
    public bool 進んでよい { get; private set; }

    public PendingLockWindow(BoardData 板, string 人, string 置き場, PendingLockSettings 決め,
        ProgressStepSettings 段, System.Func<System.Threading.Tasks.Task> 保存する)
    {
        this.板 = 板; this.人 = 人; this.置き場 = 置き場; this.決め = 決め; this.段 = 段; this.保存する = 保存する;
        InitializeComponent();
        ProgressBoard.Application.Shell.ScreenControlBinder.Set(Rows, "CTRL-SCR-018-001");
        ProgressBoard.Application.Shell.ScreenControlBinder.Set(CloseButton, "CTRL-SCR-018-EXIT");
        ProgressBoard.Application.Shell.ScreenControlBinder.Set(AiButton, "AI-SCR-018");
        // The first check runs during construction, so with nothing pending 進んでよい is already true
        // when the constructor returns.
        出す();
        JalvoVo.ImproveButtons.AttachTo(this, "プロジェクト管理", "先に対応してください", () => MainWindow.CurrentPerson);
    }

    void 出す()
    {
        // No notice data is passed, so each call reloads notices from the store and sees replies
        // saved since the last check.
        var 見立て = PendingLock.調べる(板, 人, System.DateTime.Today, 決め);
        if (!見立て.止めるか)
        {
            進んでよい = true;           // 止める理由がなければそのまま進める
            Close();
            return;
        }

        var 数 = 見立て.理由たち.Count(x => x.わけ == PendingSupport.動かせないわけ.緊急);
        var プッシュ数 = 見立て.理由たち.Count(x => x.わけ == PendingSupport.動かせないわけ.プッシュ);
        var 期限切れ数 = 見立て.理由たち.Count(x => x.わけ == PendingSupport.動かせないわけ.期限切れ);

        var 中身 = new List<string>();
        if (数 > 0) 中身.Add($"緊急 {数} 件");
        if (プッシュ数 > 0) 中身.Add($"プッシュ {プッシュ数} 件");
        if (期限切れ数 > 0) 中身.Add($"期限切れ {期限切れ数} 件");

        LeadText.Text = $"{人} さん、手を付けていない用件が {見立て.理由たち.Count} 件あります。"
            + "★これらに返事をするまで、ほかの画面はお使いになれません。";
        // The breakdown names only kinds that have items, e.g. 2 urgent and 1 overdue gives 緊急 2
        // 件／期限切れ 1 件.
        ReasonTitle.Text = $"★対応が必要　{見立て.理由たち.Count} 件（{string.Join("／", 中身)}）";

        Rows.ItemsSource = 見立て.理由たち.Select(x => new 行(x)).ToList();
        // Preselecting the first row, the oldest urgent item when there is one, lets Open work
        // without a click.
        if (Rows.Items.Count > 0) Rows.SelectedIndex = 0;

        LeftText.Text = $"のこり {見立て.理由たち.Count} 件";
        OpenButton.IsEnabled = Rows.Items.Count > 0;
    }

    void Rows_DoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e) => 開く();
    void Open_Click(object sender, RoutedEventArgs e) => 開く();

    void Ai_Click(object sender, RoutedEventArgs e)
    {
        new ProgressBoard.Views.Common.MessageDialogWindow(
            new ProgressBoard.Views.Common.MessageDialogViewModel
            {
                Title = "返信内容のAI相談",
                Message = "返信内容の整理を支援します。相談に失敗しても既読・返信済み状態やタスクは変更しません。",
                ButtonSet = ["閉じる"]
            })
        { Owner = this }.ShowDialog();
    }
    void ReplySend_Click(object sender, RoutedEventArgs e)
    {
        // 返信は選んだ行のタスク画面で記録する
        if (string.IsNullOrWhiteSpace(ReplyDraftBox.Text)) { LeftText.Text = "返信内容を入力してください。入力内容は保持されています。"; return; }
        // A blank draft only updates LeftText; a non-blank one goes on to open the selected row.
        開く();
    }
    void Inbox_Click(object sender, RoutedEventArgs e)
    {
        if (App.RefuseLegacyScreen(this)) return;
        // Every inbox action opens whichever row is selected in this window; the value the inbox
        // passes is ignored.
        new PersonalInboxWindow(板, ReadMarks.Load(置き場, 人), 人, _ => 開く(), null, null) { Owner = this }.ShowDialog();
    }
    void Progress_Click(object sender, RoutedEventArgs e) => 開く();
    void AiChatSend_Click(object sender, RoutedEventArgs e) => LeftText.Text = string.IsNullOrWhiteSpace(AiChatInput.Text)
        ? "AIへの質問を入力してください。" : "AI相談を開きます。";
    void AiWorkspaceOpen_Click(object sender, RoutedEventArgs e) => LeftText.Text = string.IsNullOrWhiteSpace(AiWorkspaceInput.Text)
        ? "AI作業内容を入力してください。" : "AIワークスペースを開きます。";

    async void 開く()
    {
        // Nothing happens without a selected row, or when App.RefuseLegacyScreen returns true.
        if (Rows.SelectedItem is not 行 行) return;
        var 止める = 行.中身;

        if (App.RefuseLegacyScreen(this)) return;

        // A null StepId is passed as an empty string; the task window is modal, so the rebuild
        // waits until it closes.
        var 窓 = App.CreateTaskWindow(止める.案件, 止める.タスク.StepId ?? "", 段, 置き場, 止める.タスク.Id);
        窓.Owner = this;
        窓.ShowDialog();
        if (窓.Saved) await 保存する();

        出す();                    // 返事を記録したあとは、まだ残っているものだけが並ぶ
    }

    void Recheck_Click(object sender, RoutedEventArgs e) => 出す();

    void Quit_Click(object sender, RoutedEventArgs e)
    {
        // The caller reads this after closing to know the user left without clearing the list.
        進んでよい = false;
        Close();
    }

    public sealed record 行(PendingLock.止める理由 中身)
    {
        public string 言葉 => 中身.言葉;
        public string 案件名 => 中身.案件.Name;
        public string 件名 => 中身.タスク.Subject;
        /// <summary>
        /// A blank or missing due date shows as なし; otherwise the raw text is shown as stored.
        /// </summary>
        public string 期限 => string.IsNullOrWhiteSpace(中身.タスク.DueDate) ? "なし" : 中身.タスク.DueDate;
    }
}
