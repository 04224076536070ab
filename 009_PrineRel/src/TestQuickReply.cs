/*
 * Takes one test case from lookup to sent reply and reports each result as an Outcome with text
 * for the screen, not as an exception. RunAsync guards each case id with a lock-protected set. It
 * drafts through a delegate the caller supplies and stores the draft with CaseStore.DraftFromAi.
 * It then gets a confirmation from ManualSendService.Preview and sends with Execute. The same
 * preflight check runs once before Execute and again inside it as a callback. PickAutomatic picks
 * which case the automatic path should run.
 */
using System.Diagnostics;

namespace PrineRel;

// [テスト：すぐ AI で返信] を 1 タッチで通す入り口。
// 社員が押した返信も自動で選んだ返信も、この手順を必ず通す。
//
// ゲートの順:
//   見つかるか → テストの相手から届いたメールか → 返信済みか →
//   （自動なら）CC 付きか → 使用料制限 → AI で下書き → 送信の直前に確かめる →
//   そのまま送る。
//
// 自動経路では CC 付きのメールを除外する。理由は画面で見える。
public sealed class TestQuickReply
{
    private readonly CaseStore cases;

    private readonly ManualSendService sending;

    private readonly MailAllowanceGate allowance;

    public const string ButtonText = "テスト：すぐ AI で返信";

    public const string ExplainText =
        "テストの相手へ、AI の下書きをすぐに送ります。待ち時間はありません。"
        + "テストの相手として登録した社員にだけ送ります。";

    public const string NotFoundText = "対象のメールが見つかりません。画面を開き直してください。";

    public const string NotTestText = "テストの間の、テストの相手から届いたメールだけに使えます。";

    public const string AlreadySentText = "このメールにはもう返信しました。";

    public const string BusyText = "このメールの返信を作っています。終わるまでお待ちください。";

    public const string CcSkippedText =
        "CC 付きのメールは自動で返信しません。内容を確かめて［テスト：すぐ AI で返信］を押してください。";

    public const string DraftFailedText = "AI の下書きを作れませんでした。送っていません。";

    public const string StoppedText = "テストの相手として登録していない宛先が入っているため、送りませんでした。";

    public const string EndedText = "テストが終わったため、送りませんでした。";

    public const string UnknownText =
        "テストの返信が送れたか分かりません。自動で送り直しません。Outlook の送信済みを確かめてください。";

    /// <summary>
    /// Lock object used only around adds to and removals from running.
    /// </summary>
    private readonly object gate = new();

    /// <summary>
    /// Case ids that are inside RunAsync right now; ordinal comparison, so ids that differ only in
    /// letter case are separate.
    /// </summary>
    private readonly HashSet<string> running = new(StringComparer.Ordinal);

    public TestQuickReply(CaseStore cases, ManualSendService sending, MailAllowanceGate allowance)
    {
        this.cases = cases;
        this.sending = sending;
        this.allowance = allowance;
    }

    /// <summary>
    /// Ok false or blank Text means nothing is sent; Prompt is passed on to DraftFromAi.
    /// </summary>
    public sealed record Draft(bool Ok, string Text, string Reason, CustomerPrompt Prompt);

    /// <summary>
    /// Skipped is set only by the first CC check; a CC refusal in the preflight leaves it false.
    /// </summary>
    public sealed record Outcome(
        bool Sent,
        string Text,
        string CaseId,
        double DraftSeconds = 0,
        double SendSeconds = 0,
        bool Skipped = false);

    /// <summary>
    /// Seconds are rounded to one decimal, so 1.24 shows as 1.2; the time is converted to local
    /// HH:mm.
    /// </summary>
    public static string SentText(string to, DateTimeOffset at, double draftSeconds, double sendSeconds)
        => $"テストの返信を送りました（{to} へ・{at.ToLocalTime():HH:mm}）。"
           + $"AI の下書き {draftSeconds:0.0} 秒・送る {sendSeconds:0.0} 秒。";

    // testContinues は送信の直前にも読み直す。
    // recipientsOk は送信の直前に宛先を確かめた答えを返す。
    // 答えが取れなければ送らない。
    public async Task<Outcome> RunAsync(
        string caseId,
        bool automatic,
        Func<bool> testContinues,
        Func<MailCase, CancellationToken, Task<Draft>> makeDraft,
        Func<MailCase, OutboundMailPreview, bool> recipientsOk,
        CancellationToken cancel)
    {
        // The busy return sits outside the try, so it never reaches the finally and never removes
        // the entry of the call that is already running.
        lock (gate)
        {
            if (!running.Add(caseId))
            {
                return new Outcome(false, BusyText, caseId);
            }
        }

        try
        {
            // If two cases share the id, SingleOrDefault throws and the catches below do not
            // handle it.
            var item = cases.All().SingleOrDefault(x => x.CaseId == caseId);
            if (item is null)
            {
                return new Outcome(false, NotFoundText, caseId);
            }

            // testContinues is read here and again in each preflight, because the test can end
            // while the draft is being made.
            if (!item.IsPeerTest || !testContinues())
            {
                return new Outcome(false, NotTestText, caseId);
            }

            if (item.SentMessageId is not null)
            {
                return new Outcome(false, AlreadySentText, caseId);
            }

            if (automatic && !string.IsNullOrWhiteSpace(item.Cc))
            {
                return new Outcome(false, CcSkippedText, caseId, Skipped: true);
            }

            // The allowance is checked before drafting so no AI work is done when sending is
            // blocked; the preflight checks it again.
            var quota = allowance.Decide();
            if (quota != MailAllowanceGate.Decision.Allowed)
            {
                return new Outcome(false, MailAllowanceGate.TextFor(quota), caseId);
            }

            // The same stopwatch times the draft and, after Restart, the send.
            var watch = Stopwatch.StartNew();
            Draft done;
            try
            {
                // Only the exception types listed below become DraftFailedText; IO errors fall
                // through to the outer catch.
                done = await makeDraft(item, cancel);
            }
            catch (Exception ex) when (ex is KeyNotFoundException or FileNotFoundException
                or InvalidDataException or HttpRequestException or TaskCanceledException)
            {
                return new Outcome(false, DraftFailedText, caseId);
            }
            var draftSeconds = watch.Elapsed.TotalSeconds;

            if (!done.Ok || string.IsNullOrWhiteSpace(done.Text))
            {
                return new Outcome(false, DraftFailedText, caseId, draftSeconds);
            }

            // The case is updated with the UpdatedAtUtc read earlier, and the returned case
            // carries the new version that Preview needs.
            item = cases.DraftFromAi(caseId, done.Text, item.UpdatedAtUtc, done.Prompt);

            // PreflightOk sets this, so the reason survives when Execute refuses through the
            // callback and throws.
            string? why = null;

            // Runs twice, here and inside Execute, so a change made between the two runs still
            // stops the send.
            bool PreflightOk(MailCase c, OutboundMailPreview p)
            {
                if (!testContinues())
                {
                    why = EndedText;
                    return false;
                }

                var decision = allowance.Decide();
                if (decision != MailAllowanceGate.Decision.Allowed)
                {
                    why = MailAllowanceGate.TextFor(decision);
                    return false;
                }

                // A case that is no longer a peer test is also reported as already sent.
                if (!c.IsPeerTest || c.SentMessageId is not null)
                {
                    why = AlreadySentText;
                    return false;
                }

                // On the automatic path, the stored case CC and the outgoing CC and BCC must all
                // be empty.
                if (automatic
                    && (!string.IsNullOrWhiteSpace(c.Cc)
                        || !string.IsNullOrWhiteSpace(p.Cc)
                        || !string.IsNullOrWhiteSpace(p.Bcc)))
                {
                    why = CcSkippedText;
                    return false;
                }

                if (!recipientsOk(c, p))
                {
                    why = StoppedText;
                    return false;
                }

                return true;
            }

            ManualSendConfirmation ready;
            try
            {
                // A stale version or a missing case makes Preview throw, and its message is shown
                // as it is.
                ready = sending.Preview(caseId, item.UpdatedAtUtc);
            }
            catch (Exception ex) when (ex is InvalidOperationException or KeyNotFoundException)
            {
                return new Outcome(false, ex.Message, caseId, draftSeconds);
            }

            var ok = PreflightOk(item, ready.Preview);
            if (!ok)
            {
                // why is null only if PreflightOk returned false without setting it, so
                // StoppedText is the fallback.
                return new Outcome(false, why ?? StoppedText, caseId, draftSeconds);
            }

            watch.Restart();
            try
            {
                // Each run makes a fresh request id from a new GUID in "N" form, which is 32 hex
                // digits with no hyphens.
                var sent = sending.Execute(
                    caseId,
                    new ConfirmedSendRequest(
                        ready.ConfirmationToken,
                        "test-quick:" + Guid.NewGuid().ToString("N"),
                        ready.ExpectedVersion),
                    PreflightOk);
                // Send time includes Execute's own run of PreflightOk.
                var sendSeconds = watch.Elapsed.TotalSeconds;
                // The time shown is read when the result is built, not taken from Execute.
                return new Outcome(
                    true,
                    SentText(ready.Preview.To, DateTimeOffset.Now, draftSeconds, sendSeconds),
                    sent.CaseId,
                    draftSeconds,
                    sendSeconds);
            }
            catch (InvalidOperationException ex) when (
                ex.Message.StartsWith("送信結果を確認できません", StringComparison.Ordinal))
            {
                // DraftFromAi が記録を先に進めている。元の状態へ戻さない。
                return new Outcome(false, UnknownText, caseId, draftSeconds);
            }
            catch (InvalidOperationException ex)
            {
                // When the preflight inside Execute refused, why holds its reason; otherwise the
                // exception text is shown.
                return new Outcome(false, why ?? ex.Message, caseId, draftSeconds);
            }
        }
        catch (EmployeeDirectoryUnavailableException ex)
        {
            // 答えを取れていない。送らない。
            return new Outcome(false, ex.Message, caseId);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // IO and access errors anywhere in the run get one fixed message saying nothing was
            // sent.
            return new Outcome(false, "メールの保存場所を読めません。送っていません。", caseId);
        }
        finally
        {
            lock (gate)
            {
                // Removal always runs, so a failed call never leaves the id stuck on BusyText.
                running.Remove(caseId);
            }
        }
    }

    /// <summary>
    /// The list is newest first, so this returns the newest eligible case, or null if there is
    /// none; allowance and whether the test continues are not checked here.
    /// </summary>
    public static string? PickAutomatic(IReadOnlyList<MailCase> createdNewestFirst)
    {
        return createdNewestFirst.FirstOrDefault(c =>
            c.IsPeerTest && c.SentMessageId is null && string.IsNullOrWhiteSpace(c.Cc))?.CaseId;
    }
}
