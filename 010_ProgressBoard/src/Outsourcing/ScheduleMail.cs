/*
 * Composes outsourcing schedule mails, decides who may send them, and tracks each person's mail
 * status across schedule revisions. CanSend lets only admins and the entry's creator send. Recheck
 * is the check made just before sending against a freshly read entry, and an empty result means
 * the send may go through the shared static Transport. OperationIdFor ties one send to a schedule,
 * partner, person and revision. Until another transport is assigned, NotConfiguredMailTransport
 * answers every send with a fixed text and sends nothing.
 */
namespace ProgressBoard.Outsourcing;

/// <summary>
/// メールの送り口がまだ決まっていない時に使う差し替え。
/// 送らずに、未設定である旨の文を返す。予定の保存は続く。
/// </summary>
public sealed class NotConfiguredMailTransport : IOutsourceMailTransport
{
    public const string Text = "メールの送り口がまだ設定されていません（送り元の設定は共通ログインの側と相談中）。予定は保存されたままです。";

    /// <remarks>Task.FromResult で同期的に作る未接続です。</remarks>
    public Task<string> SendAsync(string from, string to, string subject, string body, IReadOnlyList<string> attachments, CancellationToken ct)
        => Task.FromResult(Text);
}

/// <summary>作業予定のメール文面と送信可否（誰が送れるか）。</summary>
public static class OutsourceMail
{
    /// <summary>
    /// These are the values stored in ScheduleOutsourcePerson.MailStatus. Recheck and
    /// StatusAfterChange compare them as exact strings, so a Sent record whose SentRevision trails
    /// the current revision reads as Changed, while a Failed record stays Failed.
    /// </summary>
    public const string NotSent = "未送信";
    public const string Sent = "送信済み";
    public const string Failed = "送信失敗";
    public const string Changed = "変更あり・未送信";
    public const string NoMailText = "メールアドレスが登録されていません（取引先の台帳で直してください）。この人には送れません。";
    public const string NoSenderText = "送り元のメールアドレス（操作している人のメール）が無いため送れません。";
    public const string NotAllowedText = "メールを送れるのは、この予定を登録した人と管理者だけです。";
    public const string Sending = "送信中";
    public const string StaleText = "予定か相手が変わりました。読み直してから送ってください（まだ送っていません）。";
    public const string CancelledText = "この予定は取り消されています。送っていません。";
    public const string GoneText = "その予定が見つかりません。読み直してください（送っていません）。";
    public const string ActorStoppedText = "共通ログインで止められている利用者なので送れません（まだ送っていません）。";
    public const string ScheduleUnreadableText = "予定の台帳を読み直せませんでした。送っていません。もう一度お試しください。";
    public const string PendingText = "前回の送信の結果が記録できていません。この人への再送は、管理者が確かめてから行ってください（自動では送りません）。";
    public const string IntentNotSavedText = "送る前の記録ができませんでした。送っていません。もう一度お試しください。";
    public const string ResultNotSavedText = "送れましたが、送った結果を記録できませんでした。［記録を再試行］を押してください（再送はしません）。";
    public const string SenderChangedText = "送り元のメールアドレスが変わっています（新しい値に直しました）。確かめてから、もう一度［この相手に送る］を押してください（まだ送っていません）。";
    public const string SenderUnreadableText = "利用者の台帳を読み直せなかったため、送り元を確かめられません。送っていません。もう一度お試しください。";
    public const string AlreadySentText = "この予定のこの版は、この人へもう送信済みです（同じ内容は送りません）。予定が変わった時（変更あり・未送信）か、送信失敗の時だけ再送できます。";

    /// <summary>誰が送れるか（予定の登録者・管理者だけ）。</summary>
    public static bool CanSend(ProjectScheduleEntry entry, int actorId, bool isAdmin)
        => isAdmin || (actorId > 0 && entry.CreatedByUserId == actorId);

    /// <summary>予定・外注ごとのメール文面（件名・本文）。</summary>
    public static (string Subject, string Body) Compose(string projectName, ProjectScheduleEntry entry, ScheduleOutsourcePerson to, string place, string notice)
    {
        string when;
        // When EndImplied is set, End is shown as the previous day at 24:00, so an End at 00:00 on
        // day 6 prints as day 5 24:00 instead of day 6 00:00.
        if (!entry.EndImplied)
            when = $"{entry.Start:yyyy/M/d HH:mm} 〜 {entry.End:M/d HH:mm}";
        else
            when = $"{entry.Start:yyyy/M/d HH:mm} 〜 {entry.End.AddDays(-1):M/d} 24:00";
        var subject = $"【作業予定】{projectName}\u3000{entry.Title}（{entry.Start:M/d}）";
        var body =
            $"{to.PartnerName}\n{to.PersonName} 様\n\n下記の作業予定をお知らせします。\n\n" +
            $"プロジェクト：{projectName}\n" +
            $"作業：{entry.Title}\n" +
            $"日時：{when}\n" +
            $"場所：{(string.IsNullOrWhiteSpace(place) ? "（未記入）" : place)}\n" +
            $"連絡事項：{(string.IsNullOrWhiteSpace(notice) ? "（なし）" : notice)}\n";
        return (subject, body);
    }

    /// <summary>
    /// メール状態を、その送信が送った予定の改版と比べて返す。
    /// 送信済みで改版がまだ同じなら送信済み、改版が進んでいれば「変更あり・未送信」。
    /// それ以外は今の状態のまま。
    /// </summary>
    public static string StatusAfterChange(ScheduleOutsourcePerson p, int currentRevision)
        => p.MailStatus == Sent && p.SentRevision != currentRevision
            ? Changed
            : p.MailStatus;

    /// <summary>
    /// 送信の操作 ID。予定・取引先・人・改版で一意にする。
    /// </summary>
    public static string OperationIdFor(Guid scheduleId, ScheduleOutsourcePerson p, int revision)
        => $"{scheduleId:N}:{p.PartnerId}:{p.PersonId}:{revision}";

    /// <summary>送り口。未接続の間は送らない差し替えを使う。</summary>
    public static IOutsourceMailTransport Transport { get; set; } = new NotConfiguredMailTransport();

    /// <summary>
    /// 送る直前の照合。読み直した予定が取り消し・改版違い・相手の差し替えなら送らない。
    /// 同じ操作で「送信中」のままなら結果未記録として送らず、この改版で
    /// 「送信済み」なら二通目は送らない。送ってよい時は空文字を返す。
    /// </summary>
    public static string Recheck(int shownRevision, ProjectScheduleEntry? latest, ScheduleOutsourcePerson p)
    {
        // The checks run in this order and the first failing one decides, so a cancelled entry
        // reports cancellation even if its revision also changed.
        if (latest == null) return GoneText;                  // その予定がない
        if (latest.Cancelled) return CancelledText;           // 取り消し済み
        if (latest.Revision != shownRevision) return StaleText; // 改版違い
        // The person is matched by PartnerId and PersonId. The mail is compared after trimming and
        // ignoring case, so a mail that differs only in case or spacing still counts as the same
        // recipient.
        var current = latest.Outsourcing?.FirstOrDefault(x => x.PartnerId == p.PartnerId && x.PersonId == p.PersonId);
        if (current == null || !string.Equals(current.Mail.Trim(), p.Mail.Trim(), StringComparison.OrdinalIgnoreCase))
            return StaleText;                                  // 相手が差し替わっている
        var operationId = OperationIdFor(latest.ScheduleId, p, latest.Revision);
        // The ID is built from the re-read revision, which equals shownRevision here. A Sending
        // status recorded under a different operation ID does not block the send.
        if (current.MailStatus == Sending && current.OperationId == operationId) return PendingText;
        // SentRevision starts at -1, so a person who was never sent a mail cannot match here. A
        // person sent at an older revision passes and may be sent the mail again.
        if (current.MailStatus == Sent && current.SentRevision == latest.Revision) return AlreadySentText;
        return "";
    }
}
