/*
 * Sends a quote-request email from one schedule entry to its outsourcing contacts, one person per
 * send. Fill rebuilds the person list from the ledger, and each selection composes a subject and
 * body through FillBody. SendAsync checks the request locally and asks for confirmation.
 * RecheckBeforeSend then reloads the actor, sender and entry, after which SendAsync writes a "送信中"
 * state with an OperationId and persists it, sends through the transport, and records the result.
 * If the result cannot be recorded, it is held in the unrecorded field and further sends stay
 * blocked until RetryRecordAsync writes it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Microsoft.Win32;
using ProgressBoard.Outsourcing;
using ProgressBoard.Resources;
using ProgressBoard.Views.Common;

namespace ProgressBoard.Views.Outsourcing;

/// <summary>
/// 外注の予定から、取引先の担当者へ見積依頼のメールを 1 人ずつ送る窓。
///
/// 宛先は取引先台帳に書いた外注担当のメールだけを使う。送る直前に共通ログインの利用者・
/// 送り元・予定を読み直し、送信前に OperationId を台帳に残してから送り、結果を記録する。
/// 結果を記録できなかった相手があるときは、記録を再試行するまで次を送らない。</summary>
public sealed class OutsourceMailWindow : Window
{
    /// <summary>
    /// Every button gets this prefix plus its short id through MakeButton; person items in Fill use
    /// the same literal text with "PERSON-" and the person id appended.
    /// </summary>
    public const string IdPrefix = "A03-OUTSOURCE-125-MAIL-";
    private readonly ProjectData project;
    private readonly ProgressStepSettings steps;
    private readonly Guid scheduleId;
    /// <summary>
    /// actorId and isAdmin are the values at opening; Fill and SendAsync use this isAdmin, while
    /// RecheckBeforeSend uses the reloaded actor's IsAdmin instead.
    /// </summary>
    private readonly int actorId;
    private readonly bool isAdmin;
    private string senderMail; // 送信直前に読み直した操作者のメール
    /// <summary>
    /// When persist is null, SendAsync skips the pre-send save check and RecordResultAsync counts a
    /// successful ledger update as recorded.
    /// </summary>
    private readonly Func<Task<bool>>? persist;
    private readonly IOutsourceMailTransport transport;
    /// <summary>
    /// When null, RecheckBeforeSend falls back to Entry(), which reads the in-memory project.
    /// </summary>
    private readonly Func<ProjectScheduleEntry>? reloadEntry;
    /// <summary>
    /// When null, the sender check in RecheckBeforeSend is skipped and the address given at opening
    /// is used as is.
    /// </summary>
    private readonly Func<string>? reloadSenderMail;
    private readonly Func<ResourceActor, ResourceActor> reloadActor;

    // 確定前の編集は画面だけが持つ。送信成功まで台帳に書かない。
    private readonly ListBox people = new() { SelectionMode = SelectionMode.Single, Height = 110 };
    private readonly TextBox subject = new() { Margin = new Thickness(0, 4, 0, 2) };
    private readonly TextBox body = new() { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap,
        Height = 240, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    private readonly TextBox place = new() { Margin = new Thickness(0, 4, 0, 2) };
    /// <summary>
    /// Holds full path strings; the add handler skips duplicates, and SendAsync passes them in list
    /// order.
    /// </summary>
    private readonly ListBox attachments = new() { SelectionMode = SelectionMode.Multiple, Height = 70 };
    private readonly TextBlock status = new() { Margin = new Thickness(0, 8, 0, 6), TextWrapping = TextWrapping.Wrap };
    private readonly Button sendButton;
    private readonly Button retryRecordButton;
    /// <summary>
    /// Guards against a second send starting while one is awaiting; cleared in SendAsync's finally
    /// block.
    /// </summary>
    private bool sending;
    /// <summary>
    /// Reset each time Fill finds the entry, so after a refresh the newer revision becomes the base
    /// that Recheck compares against.
    /// </summary>
    private int shownRevision; // 開いた時の予定のリビジョン。送信直前の検証に使う

    // 送った先は送ったが、送った結果を台帳に書けなかった相手。ここがある間は次へ進まない。
    private (ScheduleOutsourcePerson Person, bool Ok, string At, string Error, string OperationId)? unrecorded;

    // 件名・本文・納品場所を、いま開いている相手に合わせて直す（確定前・送ってはいない）
    private bool filling;                 // 自分で入れているあいだは「編集した」に数えない
    private bool bodyEdited;              // 本文を編集したら、納品場所を変えても組み直さない

    /// <summary>
    /// Gets the preview text and returns true to go ahead; the public setter lets the dialog be
    /// replaced.
    /// </summary>
    public Func<string, bool> ConfirmSend { get; set; }
    /// <summary>
    /// Returns the chosen paths, or an empty list when nothing is chosen.
    /// </summary>
    public Func<IReadOnlyList<string>> PickAttachments { get; set; }

    [SupportedOSPlatform("windows")]
    public OutsourceMailWindow(ProjectData project, ProgressStepSettings steps, Guid scheduleId, int actorId, bool isAdmin,
        string senderMail, Func<Task<bool>>? persist = null,
        IOutsourceMailTransport? transport = null, Func<ProjectScheduleEntry>? reloadEntry = null,
        Func<ResourceActor, ResourceActor>? reloadActor = null, Func<string>? reloadSenderMail = null)
    {
        this.project = project;
        this.steps = steps;
        this.scheduleId = scheduleId;
        // 開いた時点の送信者。送る直前に reloadSenderMail で読み直し、変わっていたら送らない。
        this.senderMail = senderMail;
        this.actorId = actorId;
        // 管理者だけ台帳の上書きを許す（ProgressBoard 台帳の is_admin。共通ログインの管理者ではない）。
        this.isAdmin = isAdmin;
        this.persist = persist;
        this.transport = transport ?? new GraphRestOutsourceMailTransport();
        this.reloadEntry = reloadEntry;
        this.reloadSenderMail = reloadSenderMail;
        // Without an injected reload, the actor is read again from the common login register.
        this.reloadActor = reloadActor ?? (actor => ResourceActorReload.Reload(actor)!);

        ConfirmSend = text => MessageDialogWindow.AskChoice(this, "外注へメール", text, "送る", "やめる");
        PickAttachments = () =>
        {
            var dialog = new OpenFileDialog { Multiselect = true, Title = "添付するファイルを選ぶ" };
            // ShowDialog returns a nullable bool; only true counts, so a cancelled dialog adds
            // nothing.
            return dialog.ShowDialog() == true ? dialog.FileNames : Array.Empty<string>();
        };

        Title = "外注へメール";
        Width = 760; Height = 660; ResizeMode = ResizeMode.CanResizeWithGrip; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        SetResourceReference(BackgroundProperty, "InkCardBrush");

        // The click starts the async send without awaiting it; the sending flag and the disabled
        // button keep a second click from starting another.
        sendButton = MakeButton("この相手に送る", "SEND", () => _ = SendAsync(), true);
        retryRecordButton = MakeButton("送った結果の記録を再試行", "RETRY", () => _ = RetryRecordAsync(), false);
        // Stays hidden until a send result fails to be recorded.
        retryRecordButton.Visibility = Visibility.Collapsed;

        var attachRow = new StackPanel { Orientation = Orientation.Horizontal };
        attachRow.Children.Add(MakeButton("ファイルを追加", "ATTACH", () =>
        {
            foreach (var path in PickAttachments())
            {
                // Contains compares the path strings, so picking the same file again adds it only
                // once.
                if (!attachments.Items.Contains(path))
                {
                    attachments.Items.Add(path);
                }
            }
        }, false));
        attachRow.Children.Add(MakeButton("添付を全部外す", "ATTACH-CLEAR", () => attachments.Items.Clear(), false));
        var buttonRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
        buttonRow.Children.Add(sendButton);
        buttonRow.Children.Add(MakeButton("閉じる", "CLOSE", Close, false));

        // The host is placed in the content here and started with the current person only after
        // the whole layout and handlers exist.
        var authHost = WindowsSecureAuthFactory.StartDialogHost();
        Content = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content =
            new StackPanel { Margin = new Thickness(16), Children =
        {
            new TextBlock { Text = "予定に入っている取引先へ、見積依頼のメールを送ります。", FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap },
            authHost,
            new TextBlock { Text = "送る相手を選んでください（1 人ごとに別々に送ります）。", Margin = new Thickness(0, 8, 0, 2) },
            people,
            retryRecordButton,
            new TextBlock { Text = "件名", Margin = new Thickness(0, 8, 0, 2) }, subject,
            new TextBlock { Text = "納品場所（工事の現場を、必要なら足してください）", Margin = new Thickness(0, 4, 0, 2) }, place,
            new TextBlock { Text = "本文（見積依頼の定型文を、相手に合わせて書き直せます）", Margin = new Thickness(0, 4, 0, 2) }, body,
            new TextBlock { Text = "添付（事前にセキュリティ問題が無いファイルを選んでください）", Margin = new Thickness(0, 8, 0, 2) }, attachments,
            attachRow,
            status,
            buttonRow,
        } } };

        // 相手を切り替えたら、件名と本文をその相手の定型文に直す
        people.SelectionChanged += (_, _) => FillFor(Selected());
        // A place change recomposes the body only while it is unedited; once the user edits the
        // body, place changes leave it alone until another person is selected.
        place.TextChanged += (_, _) =>
        {
            var p = Selected();
            if (p != null && !bodyEdited)
            {
                FillBody(p);
            }
        };
        // FillBody sets filling while it writes the body, so only the user's own typing marks the
        // body as edited.
        body.TextChanged += (_, _) => { if (!filling) { bodyEdited = true; } };
        // Fill selects the first person when none was kept, and that selection fires the handler
        // that composes the first template.
        Fill();
        authHost.Start(MainWindow.CurrentPerson);
    }

    /// <summary>
    /// Reads the schedules afresh on each call; returns null when the schedule id is no longer
    /// present.
    /// </summary>
    private ProjectScheduleEntry? Entry() => ProjectHierarchyCompatibility.Read(project, steps).Schedules.FirstOrDefault(x => x.ScheduleId == scheduleId);
    /// <summary>
    /// The person object is kept in each item's Tag; null when nothing is selected.
    /// </summary>
    private ScheduleOutsourcePerson? Selected() => (people.SelectedItem as ListBoxItem)?.Tag as ScheduleOutsourcePerson;

    private static TextBlock Caption(string text)
    {
        var t = new TextBlock { Text = text, FontSize = 11, Margin = new Thickness(0, 8, 0, 2), TextWrapping = TextWrapping.Wrap };
        t.SetResourceReference(TextBlock.ForegroundProperty, "InkSub");
        return t;
    }

    private static Button MakeButton(string text, string id, Action click, bool primary)
    {
        var b = new Button { Content = text, MinWidth = 120, Margin = new Thickness(0, 4, 8, 0), Padding = new Thickness(12, 4, 12, 4) };
        // Resource references let the button follow later theme changes; primary picks the
        // stronger style.
        b.SetResourceReference(StyleProperty, primary ? "NwsButtonPrimary" : "NwsButton");
        AutomationProperties.SetAutomationId(b, IdPrefix + id);
        b.Click += (_, _) => click();
        return b;
    }

    /// <summary>
    /// bad picks the NgInk brush, otherwise OkInk, as a resource reference.
    /// </summary>
    private void SetStatus(string text, bool bad) { status.Text = text; status.SetResourceReference(TextBlock.ForegroundProperty, bad ? "NgInk" : "OkInk"); }

    private void Fill()
    {
        var e = Entry();
        // The key is saved before the items are cleared, so the same person can be reselected
        // after the list is rebuilt.
        var keep = Selected()?.Key;
        people.Items.Clear();
        // With no entry, the list stays empty, send is disabled, and shownRevision keeps its
        // earlier value.
        if (e == null)
        {
            SetStatus("その予定が見つかりません。読み直してください。", true);
            sendButton.IsEnabled = false;
            return;
        }
        shownRevision = e.Revision;

        var allowed = OutsourceMail.CanSend(e, actorId, isAdmin);
        // A null Outsourcing list is treated as empty.
        foreach (var p in e.Outsourcing ?? new List<ScheduleOutsourcePerson>())
        {
            var mailState = OutsourceMail.StatusAfterChange(p, e.Revision);
            // The label joins the display name and the mail state, adds the last-sent time only
            // when LastSentAt is non-empty, and marks people with an empty Mail; the automation
            // name copies it, so SelectedLine returns the same text.
            var item = new ListBoxItem { Content = $"{p.Display}　{mailState}{(p.LastSentAt.Length > 0 ? "（最終 " + p.LastSentAt + "）" : "")}{(p.Mail.Length == 0 ? "　メールなし" : "")}", Tag = p };
            AutomationProperties.SetName(item, item.Content.ToString());
            AutomationProperties.SetAutomationId(item, "A03-OUTSOURCE-125-MAIL-PERSON-" + p.PersonId);
            people.Items.Add(item);
        }

        if (keep != null)
        {
            // Items are new objects after the rebuild, so the match is by Key; if the person is
            // gone this yields null and the next step falls back to the first item.
            people.SelectedItem = people.Items.OfType<ListBoxItem>().FirstOrDefault(i => i.Tag is ScheduleOutsourcePerson p && p.Key == keep);
        }

        if (people.SelectedItem == null && people.Items.Count > 0)
        {
            people.SelectedIndex = 0;
        }

        // Send needs both permission and a sender address; the branches below give the reason when
        // it is off.
        sendButton.IsEnabled = allowed && senderMail.Length > 0;
        if (!allowed)
        {
            SetStatus("メールを送れるのは、この予定を登録した人と管理者だけです。", true);
        }
        else if (senderMail.Length == 0)
        {
            SetStatus("送り元のメールアドレス（操作している人のメール）が無いため送れません。", true);
        }
        else if (status.Text.Length == 0)
        {
            SetStatus("送り元：" + senderMail + "。相手を選び、本文を確かめてから送ってください。", false);
        }

        var sending = Selected();
        // A person still in "送信中" whose OperationId matches this schedule, person and current
        // revision had a send started at this revision with no result recorded.
        if (sending != null && sending.MailStatus == "送信中" && sending.OperationId == OutsourceMail.OperationIdFor(scheduleId, sending, e.Revision))
        {
            // 送った結果を台帳に書けないまま閉じた。再送は自動でしない（管理者が確かめる）。
            SetStatus("前回の送信の結果が記録できていません。この人への再送は、管理者が確かめてから行ってください（自動では送りません）。", true);
        }
    }

    /// <summary>開いた人の件名と本文を相手に合わせて組み直す（台帳には書かない）。納品場所も欄から読む。</summary>
    private void FillFor(ScheduleOutsourcePerson? p)
    {
        // 相手を切り替えたときは、編集済みの印を外して定型文に戻す。
        bodyEdited = false;
        if (p != null)
        {
            FillBody(p);
        }
    }

    /// <summary>件名と本文を、納品場所を変えたときも含めて組み直す。</summary>
    private void FillBody(ScheduleOutsourcePerson p)
    {
        var e = Entry();
        if (e == null)
        {
            return;
        }

        // The finally block clears filling even if Compose throws, so later typing still counts as
        // an edit.
        filling = true;
        try
        {
            // Compose gets the project name, the entry, the person, the current place text and the
            // entry note, and returns the subject and body.
            var (defSubject, defBody) = OutsourceMail.Compose(project.Name, e, p, place.Text, e.Note);
            subject.Text = defSubject;
            body.Text = defBody;
        }
        finally
        {
            filling = false;
        }
    }

    /// <summary>送る直前の再検証。共通ログインの利用者、送り元、予定のリビジョンと相手の行を
    /// 読み直す。問題があれば理由を返し、送らない。ここでは予定に何も書かない。
    /// <paramref name="latest"/> は読み直した予定。</summary>
    private string RecheckBeforeSend(ScheduleOutsourcePerson p, out ProjectScheduleEntry? latest)
    {
        // latest stays null on every early return before the entry is reloaded.
        latest = null;

        ResourceActor actor;
        try
        {
            // The reload receives an enabled actor built from the opening values; an exception is
            // treated the same as an unreadable register.
            actor = reloadActor.Invoke(new ResourceActor(actorId, isAdmin, true));
        }
        catch (Exception)
        {
            actor = null!;
        }

        if (actor == null!)
        {
            return "共通ログインの台帳を読めないため、保存しません（入力は残しています）。しばらくして、もう一度お試しください。";
        }

        if (!actor.Enabled)
        {
            return "共通ログインで止められている利用者なので送れません（まだ送っていません）。";
        }

        // 送り元を送信直前にもう一度読む。開いた時と違っていたら送らない（確かめ直してもらう）。
        if (reloadSenderMail != null)
        {
            string mail;
            try
            {
                mail = reloadSenderMail.Invoke();
            }
            catch (Exception)
            {
                mail = null!;
            }

            if (mail == null)
            {
                return "利用者の台帳を読み直せなかったため、送り元を確かめられません。送っていません。もう一度お試しください。";
            }

            mail = mail.Trim();
            if (mail.Length == 0)
            {
                return "送り元のメールアドレス（操作している人のメール）が無いため送れません。";
            }

            // The comparison ignores case, so a reload that differs only in letter case passes. A
            // different address replaces the field and blocks this press, so a second press
            // compares the new value with itself and passes.
            if (!string.Equals(mail, senderMail, StringComparison.OrdinalIgnoreCase))
            {
                senderMail = mail;
                return "送り元のメールアドレスが変わっています（新しい値に直しました）。確かめてから、もう一度［この相手に送る］を押してください（まだ送っていません）。";
            }
        }

        try
        {
            // An exception blocks the send; a null result goes on to Recheck.
            latest = reloadEntry == null ? Entry() : reloadEntry.Invoke();
        }
        catch (Exception)
        {
            return "予定の台帳を読み直せませんでした。送っていません。もう一度お試しください。";
        }

        // The reloaded IsAdmin is used here, so admin rights removed since opening are honoured; a
        // null latest skips this check.
        if (latest != null && !OutsourceMail.CanSend(latest, actorId, actor.IsAdmin))
        {
            return "メールを送れるのは、この予定を登録した人と管理者だけです。";
        }

        // An empty string means the send may go ahead; SendAsync treats any non-empty text as the
        // reason it was blocked.
        return OutsourceMail.Recheck(shownRevision, latest, p);
    }

    public async Task SendAsync()
    {
        // A press during a running send is ignored without any message.
        if (sending)
        {
            return;
        }

        var e = Entry();
        var p = Selected();
        if (e == null || p == null)
        {
            SetStatus("送る相手を選んでください。", true);
            return;
        }

        // These checks use the values from opening; RecheckBeforeSend repeats them with reloaded
        // data after confirmation.
        if (!OutsourceMail.CanSend(e, actorId, isAdmin))
        {
            SetStatus("メールを送れるのは、この予定を登録した人と管理者だけです。", true);
            return;
        }

        if (senderMail.Length == 0)
        {
            SetStatus("送り元のメールアドレス（操作している人のメール）が無いため送れません。", true);
            return;
        }

        if (string.IsNullOrWhiteSpace(p.Mail))
        {
            SetStatus("メールアドレスが登録されていません（取引先の台帳で直してください）。この人には送れません。", true);
            return;
        }

        // A pending unrecorded result blocks sends to every person, not only the one it belongs
        // to.
        if (unrecorded != null)
        {
            // 送った先は送ったが、送った結果を台帳に書けなかった相手（下の［記録を再試行］）。
            SetStatus("送れましたが、送った結果を記録できませんでした。［記録を再試行］を押してください（再送はしません）。", true);
            return;
        }

        var files = attachments.Items.OfType<string>().ToList();
        // The preview shows only the file names, and the same trimmed subject that is sent.
        var preview = $"宛先：{p.Display}（{p.Mail}）\n送り元：{senderMail}\n件名：{subject.Text.Trim()}\n添付：{(files.Count == 0 ? "なし" : string.Join("、", files.Select(Path.GetFileName)))}\n\nこの 1 人にだけ送ります。よろしいですか？";
        if (!ConfirmSend(preview))
        {
            SetStatus("送るのをやめました。", false);
            return;
        }

        // The button is disabled before the first await so the confirmed send cannot be started
        // twice.
        sending = true;
        sendButton.IsEnabled = false;
        try
        {
            // 送信直前に共通ログインの台帳と予定を読み直して再検証する。
            var blocked = RecheckBeforeSend(p, out var latest);
            // A null latest with no reason gets a generic not-found message.
            if (blocked.Length > 0 || latest == null)
            {
                SetStatus(blocked.Length > 0 ? blocked : "その予定が見つかりません。読み直してください（送っていません）。", true);
                // Fill rebuilds the list and reselects, which recomposes subject and body through
                // the selection handler; the user's text and edit flag are saved and restored so a
                // blocked send keeps their wording.
                var keptSubject = subject.Text;
                var keptBody = body.Text;
                var keptEdited = bodyEdited;
                Fill();
                subject.Text = keptSubject;
                body.Text = keptBody;
                bodyEdited = keptEdited;
                return;
            }

            // 送る前に「送信中」と OperationId を台帳に残す。保存できないときはメールを送らない。
            var operationId = OutsourceMail.OperationIdFor(scheduleId, p, latest.Revision);
            // If the "送信中" state cannot be written, the save error is shown and no mail is sent.
            if (!ProjectHierarchyCompatibility.TryUpdateOutsourceMail(project, steps, scheduleId, p.PartnerId, p.PersonId,
                "送信中", "", "", out var saveError, operationId))
            {
                SetStatus(saveError, true);
                return;
            }

            // A failed save refreshes the list and stops before anything is sent.
            if (persist != null && !await persist())
            {
                SetStatus("送る前の記録ができませんでした。送っていません。もう一度お試しください。", true);
                Fill();
                return;
            }

            string error;
            try
            {
                // The send is not cancellable once started; the transport returns an empty string
                // on success or error text. Only the subject is trimmed.
                error = await transport.SendAsync(senderMail, p.Mail, subject.Text.Trim(), body.Text, files, CancellationToken.None);
            }
            catch (Exception ex)
            {
                // Only the exception's type name is kept as the error text.
                error = "送れませんでした：" + ex.GetType().Name;
            }

            // Local time to the minute, in the "yyyy-MM-dd HH:mm" form that is recorded and shown.
            var at = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
            var ok = error.Length == 0;

            // 結果を記録できなかったら、送った結果を残して［記録を再試行］を出す（再送はしない）。
            if (!await RecordResultAsync(p, ok, at, error, operationId))
            {
                // The exact result is kept so the retry writes the same values without sending
                // again.
                unrecorded = (p, ok, at, error, operationId);
                retryRecordButton.Visibility = Visibility.Visible;
                SetStatus(ok ? "送れましたが、送った結果を記録できませんでした。［記録を再試行］を押してください（再送はしません）。"
                    : p.Display + " へ送れませんでした：" + error + "。結果も記録できませんでした。［記録を再試行］を押してください。", true);
                return;
            }

            // The list is refreshed to show the recorded state before the result message replaces
            // the status.
            Fill();
            // 送信済みは送れたというだけで、相手が読んだことではない。
            SetStatus(ok ? p.Display + " へ送りました（" + at + "）。送信済みは相手が読んだ事ではありません。"
                : p.Display + " へ送れませんでした：" + error + "（予定は残っています。この人だけ再送できます）", !ok);
        }
        finally
        {
            // Runs on every path, including the early returns after confirmation.
            sending = false;
            sendButton.IsEnabled = true;
        }
    }

    private async Task<bool> RecordResultAsync(ScheduleOutsourcePerson p, bool ok, string at, string error, string operationId)
    {
        // Writes "送信済み" or "送信失敗" with the time, an error only on failure, and the same
        // OperationId as the pre-send record; a failed update returns false without calling
        // persist.
        if (!ProjectHierarchyCompatibility.TryUpdateOutsourceMail(project, steps, scheduleId, p.PartnerId, p.PersonId,
            ok ? "送信済み" : "送信失敗", at, ok ? "" : error, out _, operationId))
        {
            return false;
        }

        if (persist == null)
        {
            return true;
        }
        try
        {
            // An exception from persist counts as not recorded.
            return await persist();
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>台帳に書けなかった送信結果を、もう一度書く。もう一度送ることはしない。</summary>
    public async Task RetryRecordAsync()
    {
        if (unrecorded == null)
        {
            return;
        }

        // Uses the stored values, so nothing is composed or sent again.
        var (person, ok, at, error, operationId) = unrecorded.Value;
        if (!await RecordResultAsync(person, ok, at, error, operationId))
        {
            SetStatus("送れましたが、送った結果を記録できませんでした。［記録を再試行］を押してください（再送はしません）。", true);
            return;
        }

        // Only a successful write clears the pending result and hides the button, which unblocks
        // sending.
        unrecorded = null;
        retryRecordButton.Visibility = Visibility.Collapsed;
        Fill();
        SetStatus(ok ? person.Display + " へ送った結果を記録しました（" + at + "）。"
            : person.Display + " へ送れなかった結果を記録しました。", !ok);
    }

    /// <summary>
    /// Together with the properties below, these expose the window's state without reaching into
    /// the controls.
    /// </summary>
    public string StatusText => status.Text;

    /// <summary>件名。送り先を変えると、送り先に合わせた定型文に切り替わる。</summary>
    public string SubjectText { get => subject.Text; set => subject.Text = value; }

    /// <summary>本文。編集すると、納品場所を変えても組み直さない（相手を切り替えると定型文に戻る）。</summary>
    public string BodyText { get => body.Text; set => body.Text = value; }

    /// <summary>納品場所の 1 行（空でもよい。工事では現場を書く）。組み直すときに本文へ入る。</summary>
    public string PlaceText { get => place.Text; set => place.Text = value; }

    /// <summary>
    /// Reflects the send button, which is also false while a send is running.
    /// </summary>
    public bool CanSendNow => sendButton.IsEnabled;

    public string SenderMailNow => senderMail;

    public bool RetryRecordVisible => retryRecordButton.Visibility == Visibility.Visible;

    public int PeopleCount => people.Items.Count;

    /// <summary>
    /// The match needs both PartnerId and PersonId; with no match the selection is cleared.
    /// </summary>
    public void SelectPerson(string partnerId, string personId)
    {
        people.SelectedItem = people.Items.OfType<ListBoxItem>().FirstOrDefault(i => i.Tag is ScheduleOutsourcePerson p && p.PartnerId == partnerId && p.PersonId == personId);
    }

    /// <summary>選ばれている相手の行（一覧に出ている表示そのまま）。</summary>
    public string SelectedLine => (people.SelectedItem as ListBoxItem)?.Content?.ToString() ?? "";

    /// <summary>テスト用：添付欄に直接パスを足す（ファイル選択の代わり）。</summary>
    public void AddAttachmentForTest(string path) => attachments.Items.Add(path);
}
