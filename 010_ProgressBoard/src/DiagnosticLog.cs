/*
 * Appends diagnostic text to a file and builds Japanese user-facing messages. OpenFailureMessage
 * combines TryWrite's result with SafeReason's coarse category and picks its advice by whether
 * logging succeeded.
 */
namespace ProgressBoard;

public sealed record LogWriteResult(bool Success, string UserMessage);

public static class DiagnosticLog
{
    public static LogWriteResult TryWrite(string path, string content, string purpose,
        Action<string, string, string>? write = null)
    {
        try
        {
            // The default writer ignores the purpose argument and creates the parent folder. It
            // adds a newline before the text only when the file already has content, which keeps
            // entries separate.
            write ??= (target, text, _) =>
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(target))!);
                var hadContent = File.Exists(target) && new FileInfo(target).Length > 0;
                File.AppendAllText(target, (hadContent ? Environment.NewLine : "") + text);
            };

            write(path, content, purpose);
            return new LogWriteResult(true,
                $"問題の内容を記録しました。記録先は管理者が確認できます。");
        }
        catch (Exception)
        {
            // Any exception from the writer, including bad paths, becomes a failed result instead
            // of propagating.
            return new LogWriteResult(false,
                "問題の記録に失敗しました。この画面を控えて管理者へお知らせください。");
        }
    }

    /// <summary>
    /// Only the exception's type chooses the text, so no exception message or path reaches the
    /// user.
    /// </summary>
    public static string SafeReason(Exception ex)
        => ex switch
        {
            UnauthorizedAccessException => "保存先を利用できません。",
            IOException => "保存先へ書き込めません。",
            _ => "画面の準備中に問題が発生しました。"
        };

    public static string OpenFailureMessage(string screenName, Exception ex, LogWriteResult log)
        => $"「{screenName}」の画面を開けませんでした。{Environment.NewLine}{Environment.NewLine}" +
           $"理由：{SafeReason(ex)}{Environment.NewLine}{Environment.NewLine}" +
           $"{log.UserMessage}{Environment.NewLine}" +
           (log.Success ? "画面名を管理者へお知らせください。" :
            "この画面をスクリーンショットで控えてください。保存先を確認後、もう一度お試しください。");
}
