/*
 * Wraps another chat sender so that each question goes out with this screen's notes and recent
 * exchanges attached; afterwards it stores reflections and skills from the exchange and logs it.
 * Failures in storing or logging never block the reply. Their messages are collected in guard and
 * appended to the answer or SafeMessage, and a sent answer also gets the summary of what was
 * referenced.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ProgressBoard;

/// <summary>
/// プロジェクトAI窓を包んで、相談のたびに、この画面のメモと最近のやりとりを添えて送り、終わったら★反省点・スキルを保存して、やりとりを記録する。
/// 作業の入口は IProjectAiChatSender のまま変えない。
/// </summary>
public sealed class ScreenNotesProjectAiChatSender : IProjectAiChatSender
{
    private readonly IProjectAiChatSender 元;
    private readonly string 画面;

    public ScreenNotesProjectAiChatSender(IProjectAiChatSender inner, string screenId)
    {
        元 = inner;
        画面 = screenId;
    }

    /// <summary>
    /// 相談を送る。返事のあと、相談文の反省点・スキルの部分と返事を保存し、やりとりを記録する。
    /// 保存や記録に失敗したときは、そのことを返事に書き添える。
    /// </summary>
    public async Task<ProjectAiChatSendResult> SendAsync(ProjectData project, string question, CancellationToken cancellationToken, IReadOnlyList<ProjectAiImage>? images = null)
    {
        var 人 = SafeUser();
        var プロジェクト名 = project?.Name ?? "";
        string まとめた;
        var 直近 = "参考にした物：画面メモなし／スキル 0 件／反省点 0 件";
        try
        {
            // If building the context fails on file access, the bare question is sent instead.
            まとめた = AiChatNotes.WithContext(画面, question, AiChatNotes.RecentExchanges(画面, プロジェクト名, 人, project?.ProjectId ?? Guid.Empty), out 直近);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { まとめた = question; }

        var recent = 直近;
        var result = await 元.SendAsync(project!, まとめた, cancellationToken, images).ConfigureAwait(false);
        // One timestamp is shared by the log reference, the saved notes and the log entry.
        var time = DateTime.Now;
        AiChatNotes.LogRef? logref = null;
        // When preparing the log fails, logref stays null, no log entry is written, and an empty
        // origin is passed to the save.
        try { logref = AiChatNotes.PrepareLog(画面, プロジェクト名, 人, time, project?.ProjectId ?? Guid.Empty); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException) { }
        IReadOnlyList<string> guard;
        try
        {
            // Only the text from the first reflection or skill marker onward is saved, and an
            // unsent reply contributes an empty answer.
            guard = AiChatNotes.SaveFromExchange(画面, UserPart(question), result.Sent ? result.Answer : "", time, logref?.Origin ?? "");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { guard = new[] { "反省点・スキルを保存できませんでした" }; }

        try
        {
            // The log keeps the original question rather than the text with context added,
            // together with the answer or, if nothing was sent, SafeMessage.
            if (logref is not null)
                AiChatNotes.AppendLog(logref, 画面, プロジェクト名, project?.ProjectId ?? Guid.Empty, 人, time, question, result.Sent, result.Sent ? result.Answer : result.SafeMessage, guard);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            guard = guard.Concat(new[] { "やりとりを記録できませんでした" }).ToArray();
        }
        if (guard.Count == 0)
        {
            if (!result.Sent) return result;
            return result with { Answer = result.Answer + "\n" + recent };
        }
        // Duplicates collapse: a guard of ["A", "A", "B"] becomes "（A／B。管理者があとで確認します）".
        var message = "（" + string.Join("／", guard.Distinct()) + "。管理者があとで確認します）";
        if (!result.Sent) return result with { SafeMessage = result.SafeMessage + "\n" + message };
        return result with { Answer = result.Answer + "\n" + message + "\n" + recent };
    }

    /// <summary>CurrentUser が未設定・ログイン前で失敗しても記録は止めない。</summary>
    internal static string SafeUser()
    {
        try { return AiChatNotes.CurrentUser() ?? ""; }
        catch (Exception e) when (e is InvalidOperationException or NullReferenceException) { return ""; }
    }

    /// <summary>
    /// 相談文のうち、最初に出てくる「反省点：」「スキル：」から後ろを切り出す。
    /// 見つからなければ空を返す。
    /// </summary>
    internal static string UserPart(string question)
    {
        var 本文 = question ?? "";
        var きりよく = new[] { "反省点：", "反省点:", "スキル：", "スキル:" };
        // The earliest of the four markers wins, with either a full-width or an ASCII colon: for
        // "作業。スキル：配線 反省点：遅れ" the result starts at "スキル：". With no marker the index is -1 and the
        // result is empty.
        var at = new[] { 本文.IndexOf(きりよく[0], StringComparison.Ordinal), 本文.IndexOf(きりよく[1], StringComparison.Ordinal), 本文.IndexOf(きりよく[2], StringComparison.Ordinal), 本文.IndexOf(きりよく[3], StringComparison.Ordinal) }.Where(x => x >= 0).DefaultIfEmpty(-1).Min();
        return at >= 0 ? 本文[at..].Trim() : "";
    }
}
