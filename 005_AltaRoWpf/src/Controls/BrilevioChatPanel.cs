/*
 * Holds one screen's chat log as an observable list that a view can bind to, starting with a fixed
 * greeting. A question is added to the log at once, then the Waiting flag is raised around the
 * injected send delegate, and finally the reply, or a fixed failure text, is appended. Lines can
 * also be posted without sending. The greeting can be replaced only until the user has written
 * something. Waiting turns away overlapping questions, and WaitingChanged fires on every
 * SetWaiting call.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace AltaRo.Wpf.Controls;

/// <summary>
/// 返答。送る側が用意する
/// </summary>
/// <param name="Ok">答えが返ったら真</param>
/// <param name="Text">画面に出す文</param>
public sealed record BrilevioChatReply(bool Ok, string Text);

/// <summary>
/// 1 行分
/// </summary>
/// <param name="Mine">こちらが打った文なら真</param>
/// <param name="Error">答えずに出した文なら真</param>
public sealed record BrilevioChatMessage(bool Mine, string Text, DateTime At, bool Error = false);

/// <summary>
/// 画面ごとの会話
/// </summary>
public sealed class BrilevioChatSession
{
    /// <summary>
    /// 最初に出す一文
    /// </summary>
    public const string FirstText = "この画面について質問できます。";

    /// <summary>
    /// AI に届かなかったとき
    /// </summary>
    public const string FailedText = "AI から答えをもらえませんでした。時間をおいて、もう一度お試しください。";

    /// <summary>
    /// 1 行ずつ
    /// </summary>
    public ObservableCollection<BrilevioChatMessage> Messages { get; } = new();

    /// <param name="sendAsync">相談文をもらい、返答を渡す</param>
    /// <param name="title">開くボタンに出す名</param>
    public BrilevioChatSession(Func<string, CancellationToken, Task<BrilevioChatReply>> sendAsync, string title = "AIチャット")
    {
        SendAsync = sendAsync;
        Title = title;
        // Seeding the greeting means the log never starts empty, and it is the line
        // ReplaceGreeting later swaps out.
        Messages.Add(new BrilevioChatMessage(false, FirstText, DateTime.Now));
    }

    /// <summary>
    /// 送る仕掛け。あとから差し替える
    /// </summary>
    public Func<string, CancellationToken, Task<BrilevioChatReply>> SendAsync { get; set; }

    /// <summary>
    /// 開くボタンに出す名
    /// </summary>
    public string Title { get; set; }

    /// <summary>
    /// 返事を待っている最中
    /// </summary>
    public bool Waiting { get; private set; }

    /// <summary>
    /// 待ち具合が変わった
    /// </summary>
    public event EventHandler? WaitingChanged;

    /// <summary>
    /// 相談を送り、答えを窓に載せる
    /// </summary>
    /// <param name="question">打たれた文</param>
    /// <returns>答えが返れば真</returns>
    public async Task<bool> AskAsync(string question)
    {
        // Null becomes empty before trimming, so "  hi " is sent as "hi" and a blank question
        // returns false without touching the log.
        var 句 = (question ?? "").Trim();
        // A question asked while a reply is pending is dropped, not queued.
        if (句.Length == 0 || Waiting)
        {
            return false;
        }

        Messages.Add(new BrilevioChatMessage(true, 句, DateTime.Now));
        SetWaiting(true);
        BrilevioChatReply 返り;
        try
        {
            // CancellationToken.None means a pending send cannot be cancelled from here.
            返り = await SendAsync(句, CancellationToken.None);
        }
        catch (Exception)
        {
            // Any exception from the delegate, including one from an unset delegate, becomes a
            // failed reply shown as FailedText.
            返り = new BrilevioChatReply(false, FailedText);
        }
        finally
        {
            // Clearing Waiting in finally keeps a failed send from blocking every later question.
            SetWaiting(false);
        }

        // A blank reply text is shown as FailedText even when Ok is true; for example, Reply(true,
        // " ") shows FailedText, does not mark it as an error, and returns true.
        var 答え = string.IsNullOrWhiteSpace(返り.Text) ? FailedText : 返り.Text.Trim();
        Messages.Add(new BrilevioChatMessage(false, 答え, DateTime.Now, !返り.Ok));
        return 返り.Ok;
    }

    /// <summary>
    /// こちらの文を窓だけに出す
    /// </summary>
    public void AddMine(string text)
    {
        // Unlike AskAsync, this ignores Waiting and never calls the delegate.
        if (!string.IsNullOrWhiteSpace(text))
        {
            Messages.Add(new BrilevioChatMessage(true, text.Trim(), DateTime.Now));
        }
    }

    /// <summary>
    /// 答えを窓だけに出す
    /// </summary>
    public void AddAnswer(string text, bool error = false)
    {
        if (!string.IsNullOrWhiteSpace(text))
        {
            Messages.Add(new BrilevioChatMessage(false, text.Trim(), DateTime.Now, error));
        }
    }

    /// <summary>
    /// 今の画面が出したあいさつへ差し替える
    /// </summary>
    /// <param name="text">画面が知っていることを足した、今回のあいさつ</param>
    /// <returns>差し替えれば真。こちらが打った文があるあと・出した文が空なら触らない</returns>
    public bool ReplaceGreeting(string text)
    {
        // Any line of the user's, including one added through AddMine, blocks the swap, so an
        // ongoing conversation is never wiped.
        if (string.IsNullOrWhiteSpace(text) || Messages.Any(m => m.Mine))
        {
            return false;
        }

        // Clearing removes every line, including answers posted through AddAnswer.
        Messages.Clear();
        Messages.Add(new BrilevioChatMessage(false, text.Trim(), DateTime.Now));
        return true;
    }

    /// <summary>
    /// 今が返事待ちかを知らせる
    /// </summary>
    public void SetWaiting(bool value)
    {
        Waiting = value;
        // The event fires even when the value is unchanged, so listeners should read Waiting
        // rather than assume it toggled.
        WaitingChanged?.Invoke(this, EventArgs.Empty);
    }
}
