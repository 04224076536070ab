/*
 * Builds the front-matter block and link line that head an AI-generated markdown document. Header
 * writes fixed keys plus title, project number, project id and creation time, passing each
 * variable value through Quote.
 */
using System.Globalization;
using System.Text;

namespace ProgressBoard;

internal static class GeneratedMarkdown {
    /// <summary>
    /// Turns line breaks into spaces and doubles single quotes, so a title containing it's becomes
    /// 'it''s' and stays a single-quoted scalar on one line.
    /// </summary>
    private static string Quote(string value) =>
        $"'{value.Replace("\r", " ").Replace("\n", " ").Replace("'", "''")}'";

    internal static string Header(
        string title,
        string projectNumber,
        Guid projectId,
        DateTimeOffset created) {
        var text = new StringBuilder();
        text.AppendLine("---");
        text.AppendLine($"題: {Quote(title)}");
        text.AppendLine($"案件番号: {Quote(projectNumber)}");
        text.AppendLine($"プロジェクトID: {Quote(projectId == Guid.Empty ? "" : projectId.ToString("D"))}");
        text.AppendLine("画面ID: SCR-028");
        text.AppendLine("画面名: AIワークスペース");
        text.AppendLine("種類: 資料");
        text.AppendLine("版: A0123");
        // The round-trip "O" format with invariant culture keeps the offset and gives the same
        // text on any machine locale.
        text.AppendLine($"作った日時: {Quote(created.ToString("O", CultureInfo.InvariantCulture))}");
        text.AppendLine("作った人: AI");
        text.AppendLine("tags: [資料, AI生成, AIワークスペース]");
        text.AppendLine("出典: ''");
        text.AppendLine("外に出せる: いいえ");
        text.AppendLine("---");
        text.AppendLine();
        text.AppendLine("関連先：[[SCR-028_AIワークスペース]]");
        text.AppendLine();
        return text.ToString();
    }
}
