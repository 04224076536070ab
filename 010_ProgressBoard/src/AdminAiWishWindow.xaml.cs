/*
 * A WPF window for listing, adding, removing and switching the admin's AI requests through an
 * AdminAiWishStore on the given folder. Each edit of the input box runs AdminAiWishReview.読む. On a
 * match it shows the rule's kind and reply, blocks the plain add, and offers to store the rule's
 * alternative instead, keeping the typed text as its origin. 見立てた carries that result from
 * Wish_Changed to AddRewritten_Click. Every stored change ends in 描く, which rebuilds the list,
 * count, button state and prompt preview from the file.
 */
using JalvoVo;
using ProgressBoard.Application.Shell;

using System.Windows;
using System.Windows.Controls;

namespace ProgressBoard;

public partial class AdminAiWishWindow : Window
{
    /// <summary>一覧に出す行</summary>
    public sealed class 行
    {
        /// <summary>
        /// Row for the list; 使う mirrors Enabled as of the last 描く, and Toggle_Click sends its
        /// opposite to the store.
        /// </summary>
        public bool 使う { get; set; }
        public string お願い { get; set; } = "";
        public string 言い換え{ get; set; } = "";
        public string もとの文{ get; set; } = "";
        public string 入れた人 { get; set; } = "";
        public string 入れた日時 { get; set; } = "";
    }

    private readonly AdminAiWishStore 入れもの;
    private readonly string 人;

    /// <summary>いま入力欄にあるお願いをどう受け止めたか</summary>
    private 見立て? 見立てた;

    public AdminAiWishWindow(string フォルダ, string 人)
    {
        this.人 = 人;
        入れもの = new AdminAiWishStore(AdminAiWishStore.置き場(フォルダ));
        // Controls exist only after InitializeComponent, so the bindings and 描く must come after
        // it.
        InitializeComponent();
        ScreenControlBinder.Set(WishBox, "S026-COMPANY-GUIDANCE");
        ScreenControlBinder.Set(AddButton, "CTRL-CURRENT-AdminAiWishWindow-002");
        ScreenControlBinder.Set(AddRewrittenButton, "CTRL-CURRENT-AdminAiWishWindow-003");
        ScreenControlBinder.Set(ClearButton, "CTRL-CURRENT-AdminAiWishWindow-004");
        ScreenControlBinder.Set(RuleButton, "CTRL-CURRENT-AdminAiWishWindow-008");
        ScreenControlBinder.Set(RemoveButton, "CTRL-CURRENT-AdminAiWishWindow-009");
        ScreenControlBinder.Set(ToggleButton, "CTRL-CURRENT-AdminAiWishWindow-010");
        ScreenControlBinder.Set(CompanyPolicySaveButton, "S026-SAVE");
        ScreenControlBinder.Bind(this, new Dictionary<string, string>
        {
            ["閉じる"] = "CTRL-CURRENT-AdminAiWishWindow-011",
        });
        描く();

        ImproveButtons.AttachTo(this, "プロジェクト管理", "AIへのお願い", () => MainWindow.CurrentPerson);
    }

    /// <summary>入力欄にお願いの文を入れる</summary>
    public void お願いを書いてみる(string 文) => WishBox.Text = 文;

    // ===== 画面 =====

    private void 描く()
    {
        // The list is read here, while あと何件 and AIへ渡す文 each read the file again.
        var いままで = 入れもの.読む();

        Rows.ItemsSource = いままで.Select(x => new 行
        {
            使う = x.Enabled,
            お願い = x.Text,
            言い換え = x.言い換えた ? "あり" : "",
            もとの文= x.Original,
            入れた人 = x.By,
            入れた日時= x.At,
        }).ToList();

        int あと = 入れもの.あと何件;
        // Example: with 2 stored, あと is 3 and the text reads いま 2 件。あと 3 件.
        CountText.Text = あと > 0 ? $"いま {いままで.Count} 件。あと {あと} 件 入れられます（{AdminAiWishReview.上限} 件まで）。"
                                   : $"{AdminAiWishReview.上限} 件そろっています。新しく入れるには、先にどれかを消してください。";
        // Both add buttons are closed when the list is full; Wish_Changed recomputes them on the
        // next edit.
        AddButton.IsEnabled = あと > 0;
        AddRewrittenButton.IsEnabled = あと > 0;

        // ★実物の表示：AIに渡す文がどう見えるか、そのまま出す
        string 実物 = 入れもの.AIへ渡す文();
        // An empty prompt, which also happens when every request is switched off, shows a
        // placeholder instead.
        PreviewBox.Text = 実物.Length > 0 ? 実物 : "（まだ何も入っていません。お願いを入れると、ここに実物が出ます）";

        HintText.Text = "基本の決まりは、このお願いでは変えられません。" +
                        "人を責める・休みを削る・見せしめにするお願いは、できる形に言い換えてお受けします。";
        文字数を出す();
    }

    private void 文字数を出す()
    {
        // Counts the trimmed length, the same measure 足す uses for its limit.
        int 字 = (WishBox.Text ?? "").Trim().Length;
        LengthText.Text = 字 == 0 ? $"{AdminAiWishReview.文字数の上限} 文字まで"
                        : 字 > AdminAiWishReview.文字数の上限 ? $"{字} 文字。長すぎます（{AdminAiWishReview.文字数の上限} 文字まで）"
                        : $"{字} / {AdminAiWishReview.文字数の上限} 文字";
    }

    /// <summary>
    /// 入力欄のお願いをすぐに受け止める（置かない。見るだけ）。<br/>
    /// 当てはまる決まりがあれば、その理由と代わりにできることを画面に出す
    /// </summary>
    private void Wish_Changed(object sender, TextChangedEventArgs e)
    {
        文字数を出す();
        // Runs on every change, including the resets done by Clear_Click and after a successful
        // add, so the shown answer follows whatever the box holds.
        見立てた = AdminAiWishReview.読む(WishBox.Text);

        if (見立てた.難しい)
        {
            AnswerKind.Text = "これは「" + 見立てた.種類 + "」にあたります";
            AnswerText.Text = 見立てた.返事;
            AnswerBox.Visibility = Visibility.Visible;
            // A matching request cannot go in as typed, even when there is room.
            AddButton.IsEnabled = false; // そのままでは入りません
            AddRewrittenButton.Visibility = Visibility.Visible;
            AddRewrittenButton.Content = "この形で入れる";
            AddRewrittenButton.IsEnabled = 入れもの.あと何件 > 0;
        }
        else
        {
            AnswerBox.Visibility = Visibility.Collapsed;
            AddRewrittenButton.Visibility = Visibility.Collapsed;
            // Length over the limit is not checked here; 足す rejects it and the message box
            // explains why.
            AddButton.IsEnabled = 入れもの.あと何件 > 0 && (WishBox.Text ?? "").Trim().Length > 0;
        }
    }

    private void Add_Click(object sender, RoutedEventArgs e)
    {
        しらべて入れる(信じた文: WishBox.Text, もとの文: "", AIの返事: "");
    }

    /// <summary>
    /// ★この形で入れる。引っかかった文そのもの（もとの文）ではなく、できる形に
    /// 直した文を入れる（もとの文は、きっかけとして一緒に残す）
    /// </summary>
    private void AddRewritten_Click(object sender, RoutedEventArgs e)
    {
        // Without a current match there is no alternative to store, so the click does nothing.
        if (見立てた is null || !見立てた.難しい) return;
        // The stored text is the rule's alternative, so two different requests that hit the same
        // rule produce the same text, and the second is refused as a duplicate.
        しらべて入れる(信じた文: 見立てた.できること, もとの文: (WishBox.Text ?? "").Trim(),
                 AIの返事: 見立てた.返事);
    }

    private void しらべて入れる(string 信じた文, string もとの文, string AIの返事)
    {
        try
        {
            // Input is cleared and the answer hidden only after 足す succeeds; on failure the typed
            // text stays for editing.
            入れもの.足す(信じた文, 人, もとの文, AIの返事);
            WishBox.Text = "";
            // Clearing the box re-ran Wish_Changed and left a no-match result; null marks that
            // nothing is pending.
            見立てた = null;
            AnswerBox.Visibility = Visibility.Collapsed;
            AddRewrittenButton.Visibility = Visibility.Collapsed;
            描く();
        }
        catch (System.InvalidOperationException ex)
        {
            // Only InvalidOperationException, the store's validation error, is turned into a
            // message; other exceptions propagate.
            MessageBox.Show(this, ex.Message, "AIへのお願い", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private void Clear_Click(object sender, RoutedEventArgs e)
    {
        WishBox.Text = "";
    }

    private void Remove_Click(object sender, RoutedEventArgs e)
    {
        if (Rows.SelectedItem is not 行 消すもの)
        {
            MessageBox.Show(this, "消したいお願いを、一覧から選んでください。", "AIへのお願い", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (MessageBox.Show(this, $"このお願いを消しますか。\n\n「{消すもの.お願い}」",
            "AIへのお願い", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
        // Removal is by text, so every entry with the same trimmed text goes; the result is not
        // checked.
        入れもの.消す(消すもの.お願い);
        描く();
    }

    private void Toggle_Click(object sender, RoutedEventArgs e)
    {
        if (Rows.SelectedItem is not 行 対象)
        {
            MessageBox.Show(this, "切り替えたいお願いを、一覧から選んでください。", "AIへのお願い", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        入れもの.切り替える(対象.お願い, !対象.使う);
        描く();
    }

    /// <summary>
    /// ★受け付けられない書き方の一覧。中身は AdminAiWishReview.表 から出す
    /// </summary>
    private void Rule_Click(object sender, RoutedEventArgs e)
    {
        System.Text.StringBuilder 文 = new();
        文.AppendLine("そのままではお受けできないお願いと、代わりにできることです。");
        文.AppendLine();
        // Lists the rules in table order, the same order in which 読む checks them.
        foreach (var (種類, わけ, できること) in AdminAiWishReview.表)
        {
            文.AppendLine($"■ {種類}");
            文.AppendLine($"　なぜ：{わけ}");
            文.AppendLine($"　これならできます：{できること}");
            文.AppendLine();
        }
        MessageBox.Show(this, 文.ToString().TrimEnd(), "受けられないお願いの一覧",
            MessageBoxButton.OK, MessageBoxImage.Information);
    }
}
