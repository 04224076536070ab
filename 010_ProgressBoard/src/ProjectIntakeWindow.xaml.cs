/*
 * Lists pending intake requests from NwsProjectIntake under the given root and lets the user
 * import or reject the selected one. Importing first calls the injected createProject delegate,
 * and only when that succeeds does it record the new project id with MarkImported. Rejecting calls
 * MarkRejected directly. Both calls pass the row's RowVersion and actorName. Each handler ends by
 * reloading the list and putting its own outcome message in front of the status text that Reload
 * writes. A chat box on the window sends trimmed questions, together with a fixed instruction,
 * through AiGate.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using AltaRo;

namespace ProgressBoard
{
    /// <summary>外部からの登録依頼の画面。</summary>
    public partial class ProjectIntakeWindow : Window
    {
        /// <summary>
        /// Location passed unchanged to every NwsProjectIntake call in this window.
        /// </summary>
        private readonly string root;
        /// <summary>
        /// Name passed to MarkImported and MarkRejected as the person who acted.
        /// </summary>
        private readonly string actorName;
        // プロジェクト登録を頼む先
        private readonly Func<string?, string?, string?, string?,
            Task<(bool Ok, string Message, Guid Id)>> createProject;

        /// <summary>
        /// createProject receives the title, summary, partner id and requester in that order, and
        /// returns success, a message and the id of the created project.
        /// </summary>
        public ProjectIntakeWindow(string root, string actorName,
            Func<string?, string?, string?, string?,
                Task<(bool Ok, string Message, Guid Id)>> createProject)
        {
            this.root = root;
            this.actorName = actorName;
            this.createProject = createProject;
            // Must run before Reload, because Reload reads and sets Rows, EmptyText and
            // StatusText.
            InitializeComponent();
            Reload();
            JalvoVo.ImproveButtons.AttachTo(this, "プロジェクト管理", "外部からの登録依頼",
                () => MainWindow.CurrentPerson);
            IntakeAiChatBox.ShowMessage("AI：この画面（外部からの登録依頼）について質問できます。");
            IntakeAiChatBox.SendRequested = SendIntakeAiAsync;
        }

        // AIへ渡す、この画面の案内
        private const string IntakeAiInstruction =
            "あなたは NWS-AI「プロジェクト管理」の「外部からの登録依頼」画面の案内係です。この画面は、A09（AIメール）から届いた登録依頼を確かめ、取り込む（正式プロジェクトにする）か断るかを決める画面です。社員の質問に、日本語で、短く具体的に答えてください。分からないことは分からないと言ってください。";

        // AI欄の送信で呼ぶ係
        private static async Task<string> SendIntakeAiAsync(string question)
        {
            var text = question.Trim();
            // An empty or whitespace-only question returns a prompt without calling AiGate.
            if (text.Length == 0) return "AIへ送る内容を入力してください。";
            var reply = await AiGate.聞くAsync(IntakeAiInstruction, text);
            // On failure the reason is shown in the chat instead of an answer.
            return reply.Ok ? reply.Text : reply.Reason;
        }

        /// <summary>一覧に見えている行。</summary>
        public sealed record Row(ProjectIntakeRecord Record)
        {
            public string Title => Record.Title;
            /// <summary>
            /// Summaries longer than 60 characters are cut to their first 60 plus an ellipsis, so a
            /// 75-character summary is shown as 61 characters.
            /// </summary>
            public string SummaryShort =>
                Record.Summary.Length <= 60 ? Record.Summary : Record.Summary[..60] + "…";
            public string RequestedBy => Record.RequestedBy;
            /// <summary>
            /// RequestedAt is converted to local time and shown to the minute.
            /// </summary>
            public string RequestedAtText =>
                Record.RequestedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm");
        }

        /// <summary>一覧を読み直す。</summary>
        private void Reload()
        {
            try
            {
                var pending = NwsProjectIntake.ListPending(root);
                Rows.ItemsSource = pending.Select(x => new Row(x)).ToList();
                // The empty notice is shown only after a successful read with zero rows, so an
                // unreachable list is not mistaken for "no requests".
                EmptyText.Visibility = pending.Count == 0
                    ? Visibility.Visible : Visibility.Collapsed;
                // Selecting the first row enables the buttons right after loading; an empty list
                // leaves nothing selected.
                if (Rows.Items.Count > 0) Rows.SelectedIndex = 0;
                StatusText.Text = pending.Count == 0
                    ? "" : $"いま {pending.Count} 件の依頼があります。";
            }
            catch (ProjectIntakeUnavailableException ex)
            {
                // 届かない時は一覧を空にして知らせる
                Rows.ItemsSource = null;
                // Collapsed here so that only the error message explains the empty list.
                EmptyText.Visibility = Visibility.Collapsed;
                StatusText.Text = "登録依頼の一覧に届きません。" + ex.Message;
            }
            // Runs on both paths, so the buttons turn off when ItemsSource is cleared.
            UpdateButtons();
        }

        /// <summary>行を選んでいる時だけ2つのボタンを使える。</summary>
        private void UpdateButtons()
        {
            var hasSelection = Rows.SelectedItem is Row;
            ImportButton.IsEnabled = hasSelection;
            RejectButton.IsEnabled = hasSelection;
        }

        private void Rows_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
            => UpdateButtons();

        /// <summary>取り込む。登録の送信中は2つのボタンを無効にする。</summary>
        private async void Import_Click(object sender, RoutedEventArgs e)
        {
            if (Rows.SelectedItem is not Row row) return;
            // Both buttons stay off while createProject is awaited, so a second click cannot start
            // another creation; Reload in finally turns them on again through UpdateButtons.
            ImportButton.IsEnabled = false;
            RejectButton.IsEnabled = false;
            try
            {
                // 注意点3：まずプロジェクト登録を作り、成功したIDを取り込み済みの記録に書く。
                var record = row.Record;
                // The project is created before the intake is marked, so MarkImported only ever
                // receives an id that createProject returned.
                var created = await createProject(record.Title, record.Summary,
                    record.PartnerId, record.RequestedBy);
                if (!created.Ok)
                {
                    // A blank failure message is replaced with text saying the ledger was left
                    // unchanged.
                    StatusText.Text = string.IsNullOrWhiteSpace(created.Message)
                        ? "登録できませんでした。台帳は変更していません。" : created.Message;
                    return;
                }
                // The RowVersion read when the list was loaded is sent along; a Conflict outcome
                // is reported as someone else having imported first.
                var result = NwsProjectIntake.MarkImported(root, record.IntakeId,
                    record.RowVersion, created.Id.ToString(), actorName);
                StatusText.Text = result.Outcome switch
                {
                    ProjectIntakeOutcome.Imported => "取り込みました。プロジェクト一覧に反映されています。",
                    ProjectIntakeOutcome.Conflict => "ほかの人が先に取り込みました。一覧を読み直してください。",
                    ProjectIntakeOutcome.NotFound => "依頼が見つかりません。一覧を読み直してください。",
                    _ => "取込の結果を確認できません。一覧を読み直してください。",
                };
            }
            catch (ProjectIntakeUnavailableException ex)
            {
                // 台帳に届かない時は取り込まない
                StatusText.Text = "登録依頼の台帳に届かないため、取込できませんでした。" + ex.Message;
            }
            finally
            {
                // Reload overwrites StatusText, so the outcome is saved first and then joined in
                // front of Reload's count, e.g. "取り込みました。… いま 2 件の依頼があります。"; Trim removes the
                // trailing space when Reload leaves the status empty.
                var message = StatusText.Text;
                Reload();
                StatusText.Text = (message + " " + StatusText.Text).Trim();
            }
        }

        private void Reject_Click(object sender, RoutedEventArgs e)
        {
            // Unlike import, nothing is awaited here, so the buttons are not disabled during the
            // call.
            if (Rows.SelectedItem is not Row row) return;
            try
            {
                var result = NwsProjectIntake.MarkRejected(root, row.Record.IntakeId,
                    row.Record.RowVersion, actorName);
                StatusText.Text = result.Outcome switch
                {
                    ProjectIntakeOutcome.Rejected => "この依頼を断りました。",
                    ProjectIntakeOutcome.Conflict => "ほかの人が先に処理しました。一覧を読み直してください。",
                    ProjectIntakeOutcome.NotFound => "依頼が見つかりません。一覧を読み直してください。",
                    _ => "処理結果を確認できません。一覧を読み直してください。",
                };
            }
            catch (ProjectIntakeUnavailableException ex)
            {
                StatusText.Text = "登録依頼の台帳に届かないため、処理できませんでした。" + ex.Message;
            }
            finally
            {
                // Same message joining as in Import_Click, so the reject outcome survives Reload.
                var message = StatusText.Text;
                Reload();
                StatusText.Text = (message + " " + StatusText.Text).Trim();
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}
