  /*
   * Builds the text and records for screen reports, and hands out receipt numbers. A stamp helper
   * shortens the previous page's goal into a single caption line. The receipt allocator keeps a
   * JSON counter under a per-folder named mutex, so processes using the same folder take numbers
   * one at a time. Small records and helpers carry improvement requests and results, pick the
   * matching result, and find or create the local report keyed by an improvement id. The note and
   * page classes are JSON models: notes derive their status and reason text from their flags.
   */
  using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text;
using System.Text.Json.Serialization;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using JalvoVo;
using System.Windows.Controls;

namespace JalvoVo;

public static class PreviousPageStamp
{
    /// <summary>
    /// Line breaks become spaces so the stamp stays on one line. The result is empty when the page
    /// is below 1 or the goal is blank. A goal longer than 48 characters keeps its first 48 plus an
    /// ellipsis, so a 60-character goal becomes 49 characters.
    /// </summary>
    public static string Text(string? previousGoal, int previousPage)
    {
        string goal = (previousGoal ?? "").Trim().Replace("\r", " ").Replace("\n", " ");
        if (previousPage < 1 || goal.Length == 0)
        {
            return "";
        }

        if (goal.Length > 48)
        {
            goal = goal[..48] + "…";
        }
        return $"前の画面（{previousPage}枚目）の説明：{goal}";
    }
}

public static class ReceiptNumberAllocator
{
    private sealed class Counter
    {
        public long Last { get; set; }
    }

    public static (string Report, string Receipt) Allocate(
        DateTime when, string? root = null, TimeSpan? waitTimeout = null)
    {
        // The base folder is the test variable when it is non-empty, otherwise
        // LocalApplicationData; "NWS" and "ImproveReceipt" are appended in both cases.
        root ??= Path.Combine(Environment.GetEnvironmentVariable("IXVOFEN_TEST_LOCAL")
            is { Length: > 0 } test ? test : Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData), "NWS", "ImproveReceipt");
        string full = Path.GetFullPath(root);
        // The mutex name uses the first 16 hex digits of a SHA-256 of the full path, so callers
        // sharing a folder wait for each other while different folders never contend.
        string key = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(full)))[..16];
        using var mutex = new Mutex(false, @"Local\JalvoVoReceipt_" + key);
        // The wait defaults to five seconds; on timeout the counter file is not touched and an
        // IOException is thrown.
        if (!mutex.WaitOne(waitTimeout ?? TimeSpan.FromSeconds(5)))
        {
            throw new IOException("受付番号が重なりました。入力は残っています。もう一度保存してください");
        }
        try
        {
            Directory.CreateDirectory(full);
            string path = Path.Combine(full, "受付採番.json");
            // If the file is missing or deserializes to null, the count starts at 0, so the first
            // number handed out is 1.
            var counter = File.Exists(path)
                ? JsonSerializer.Deserialize<Counter>(File.ReadAllText(path)) ?? new Counter()
                : new Counter();
            counter.Last++;
            // 置き換え前の採番表は残し、番号が飛んでも残る入力と二重になるほうを避ける。
            string temp = path + $".{Guid.NewGuid():N}.tmp";
            string backupFolder = Path.Combine(full, "一時保存", "採番更新前");
            Directory.CreateDirectory(backupFolder);
            File.WriteAllText(temp, JsonSerializer.Serialize(counter));
            // The temp file is read back before it takes the counter's place, so an unreadable
            // write stops here and the old file stays intact.
            if (JsonSerializer.Deserialize<Counter>(File.ReadAllText(temp)) == null)
            {
                throw new InvalidDataException("受付採番の保存前検査に失敗しました");
            }
            if (File.Exists(path))
            {
                // File.Replace keeps the previous counter as a millisecond-stamped backup; on the
                // first run there is nothing to replace, so the file is moved into place instead.
                File.Replace(temp, path, Path.Combine(backupFolder, "受付採番_" +
                    DateTime.Now.ToString("yyyyMMdd_HHmmss_fff") + ".json"));
            }
            else File.Move(temp, path);
            // A counter of 7 gives the suffix _0007, and 12345 prints all five digits. The receipt
            // is a fresh GUID with no link to the counter.
            return ($"{when:yyyy-MM-dd_HHmm}_{counter.Last:0000}", Guid.NewGuid().ToString("N"));
        }
        finally { mutex.ReleaseMutex(); }
    }
}

public sealed record ReleaseImproveIdentity(Guid TenantId, Guid UserId, string ProductId, string ScreenId);

public sealed record ReleaseImproveRequest(
    Guid ImprovementId,
    ReleaseImproveIdentity Identity,
    string Category,
    string Body,
    DateTimeOffset OccurredAtUtc)
{
    public string? EvidenceJson { get; init; }
}

public sealed record ReleaseImproveResult(
    Guid ImprovementId,
    bool Saved,
    string Status,
    string AdminReply)
{
    public string Message { get; init; } = "";
}

public static class ReleaseImproveResultSelector
{
    /// <summary>
    /// Returns the first own result whose id matches, otherwise the submitted result, so an empty
    /// list yields the submitted one.
    /// </summary>
    public static ReleaseImproveResult ExactOrSubmitted(
        Guid improvementId,
        IEnumerable<ReleaseImproveResult> own,
        ReleaseImproveResult submitted)
        => own.FirstOrDefault(x => x.ImprovementId == improvementId) ?? submitted;
}

public static class ReleaseLocalReportGuard
{
    public static (ScreenReport Report, bool Created) FindOrStart(
        ScreenReportBook book,
        Guid improvementId,
        string app,
        string screen,
        DateTime now,
        string sourceKind,
        string allocatorRoot)
    {
        // The id in "D" format, compared ordinally, is the report's key, so calling again with the
        // same id returns the existing report with Created false instead of starting a second one.
        string key = improvementId.ToString("D");
        var existing = book.Items.FirstOrDefault(x => string.Equals(
            x.InternalKey, key, StringComparison.Ordinal));
        if (existing != null)
        {
            return (existing, false);
        }
        var report = book.Start(app, screen, now, sourceKind, allocatorRoot);
        report.InternalKey = key;
        return (report, true);
    }
}

public sealed class ReportNote
{
    [JsonPropertyName("番号")] public int No { get; set; }
    [JsonPropertyName("ページ")] public int Page { get; set; } = 1;
    [JsonPropertyName("指摘")] public string Text { get; set; } = "";
    [JsonPropertyName("画面")] public string Screen { get; set; } = "";
    [JsonPropertyName("枠X")] public double X { get; set; }
    [JsonPropertyName("枠Y")] public double Y { get; set; }
    [JsonPropertyName("枠幅")] public double W { get; set; }
    [JsonPropertyName("枠高さ")] public double H { get; set; }
    [JsonPropertyName("ボス指示")] public bool BossApproved { get; set; }
    [JsonPropertyName("修正済み")] public bool Fixed { get; set; }
    [JsonPropertyName("ボス確認")] public bool BossChecked { get; set; }
    [JsonPropertyName("見送り")] public bool Skipped { get; set; }
    [JsonPropertyName("対応中")] public bool Doing { get; set; }
    [JsonPropertyName("キングの返事")] public string KingReply { get; set; } = "";
    [JsonPropertyName("改善案の日時")] public string ProposalWhen { get; set; } = "";
    [JsonPropertyName("承認")] public string Approval { get; set; } = "";
    [JsonPropertyName("承認の日時")] public string ApprovalWhen { get; set; } = "";
    [JsonPropertyName("修正の日時")] public string FixedWhen { get; set; } = "";
    [JsonPropertyName("確認の日時")] public string CheckedWhen { get; set; } = "";
    [JsonPropertyName("合格した試験")] public string PassedTestSummary { get; set; } = "";
    [JsonPropertyName("見る場所")] public string CheckLocation { get; set; } = "";
    [JsonPropertyName("修正完了証拠の履歴")] public List<FixEvidenceEntry> FixEvidenceHistory { get; set; } = new();
    [JsonIgnore] public string DisplayText => Text.Length > 0 ? Text : "（コメントなし）";
    [JsonPropertyName("未対応の理由")] public string Reason { get; set; } = "";
    [JsonPropertyName("理由の日時")] public string ReasonWhen { get; set; } = "";

    /// <summary>
    /// True only when the note is unchecked, unfixed, has no KingReply, and Reason is blank after
    /// trimming.
    /// </summary>
    [JsonIgnore]
    public bool ReasonMissing
        => !BossChecked && !Fixed && KingReply.Length == 0 && Reason.Trim().Length == 0;

    [JsonIgnore]
    public string ReasonText => Reason.Trim().Length > 0 ? Reason.Trim()
        : (ReasonMissing ? "★理由が書かれていません" : "");

    /// <summary>
    /// Earlier checks win: a note that is both Fixed and BossApproved shows 修正済み, and Skipped
    /// overrides every other flag.
    /// </summary>
    [JsonIgnore]
    public string State => Skipped ? "見送り"
        : BossChecked ? "済"
        : Fixed ? "修正済み"
        : BossApproved ? "直しています"
        : KingReply.Length > 0 ? "改善案が出ました"
        : Doing ? "担当者が対応中" : "担当者が未対応";

    /// <summary>
    /// Unknown JSON properties are collected here, so they are written back out when the note is
    /// saved.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; set; }
}

public static class ImproveReasons
{
    /// <summary>
    /// Fixed reason phrases, in display order.
    /// </summary>
    public static IReadOnlyList<string> 決まった言い方 { get; } =
    [
        "発注者の判断を待っています",
        "先に別の作業をしています",
        "調査中です",
        "仕様が決まっていません"
    ];
}

public sealed class ReportPage
{
    [JsonPropertyName("ページ")] public int No { get; set; }
    [JsonPropertyName("画像")] public string ImageFile { get; set; } = "";
    [JsonPropertyName("説明")] public string Caption { get; set; } = "";
    [JsonPropertyName("この画面でしたいこと")] public string PageGoal { get; set; } = "";
    [JsonPropertyName("貼り付け")] public bool Pasted { get; set; }
    [JsonPropertyName("したこと")] public string DidWhat { get; set; } = "";
    [JsonPropertyName("参考画像番号")] public int RefNo { get; set; }
    /// <summary>
    /// Keeps unrecognised page properties through a load and save.
    /// </summary>
    [JsonExtensionData] public Dictionary<string, JsonElement>? Extra { get; set; }
}
