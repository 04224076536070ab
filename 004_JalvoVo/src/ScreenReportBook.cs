using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Unicode;

namespace JalvoVo;

/// <summary>改善ボードの一覧 1 行の段階。</summary>
public enum ImproveBoardState
{
    Done,
    WaitingForReview,
    WaitingForGo,
    Unhandled,
}

/// <summary>質問・改善の記録をサーバーへ送り、自分の記録を引く窓口。</summary>
public interface IReleaseImprovePort
{
    Guid GetOrCreateImprovementId(ReleaseImproveIdentity identity);

    Task<ReleaseImproveResult> SubmitAsync(ReleaseImproveRequest request, CancellationToken cancellationToken);

    Task<IReadOnlyList<ReleaseImproveResult>> SearchOwnAsync(
        ReleaseImproveIdentity identity, CancellationToken cancellationToken);
}

/// <summary>置き場所の「画面の指摘.json」1 冊。画面ごとの改善報告書を「報告」に並べる。</summary>
public sealed class ScreenReportBook
{
    public const string FileName = "画面の指摘.json";

    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Encoder = JavaScriptEncoder.Create(UnicodeRanges.All),
    };

    [JsonPropertyName("報告")] public List<ScreenReport> Items { get; set; } = new();

    /// <summary>知らない項目も省略しない（下位互換ルール）</summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; set; }

    /// <summary>置き場所の帳簿を読む。まだ無ければ空の帳簿。</summary>
    public static ScreenReportBook Load(string folder)
    {
        var path = Path.Combine(folder, FileName);
        if (!File.Exists(path)) return new ScreenReportBook();
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);
        return (JsonSerializer.Deserialize<ScreenReportBook>(stream, Json) ?? new ScreenReportBook()).Normalize();
    }

    /// <summary>一時ファイルへ書いてから置き換える。途中で落ちても前の帳簿は残る。</summary>
    public void Save(string folder)
    {
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, FileName);
        var temp = path + $".{Guid.NewGuid():N}.tmp";
        try
        {
            File.WriteAllText(temp, JsonSerializer.Serialize(this, Json));
            File.Move(temp, path, overwrite: true);
        }
        finally
        {
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    /// <summary>そのアプリの報告書（新しい順）</summary>
    public IReadOnlyList<ScreenReport> Of(string app)
        => Items.Where(r => string.Equals(r.App, app, StringComparison.Ordinal))
            .OrderByDescending(r => r.When, StringComparer.Ordinal)
            .ThenByDescending(r => r.Id, StringComparer.Ordinal)
            .ToList();

    public ScreenReportBook Normalize()
    {
        Items ??= new();
        Items.RemoveAll(r => r is null);
        foreach (var report in Items) report.Normalize();
        return this;
    }

    /// <summary>受付番号を取り、新しい報告書を帳簿に足す。</summary>
    public ScreenReport Start(string app, string screen, DateTime now, string sourceKind, string? root)
    {
        var (id, receipt) = ReceiptNumberAllocator.Allocate(now, root);
        var report = new ScreenReport
        {
            Id = id,
            InternalKey = receipt,
            SourceKind = sourceKind ?? "",
            App = app ?? "",
            Screen = screen ?? "",
            When = now.ToString("yyyy-MM-dd HH:mm"),
        };
        Items.Add(report);
        return report;
    }

    /// <summary>GO：担当者へ「この案でやってください」と伝える。</summary>
    public bool Approve(string id, int no) => Change(id, no, n =>
    {
        n.BossApproved = true;
        n.Approval = "GO";
        n.ApprovalWhen = Stamp();
    });

    /// <summary>待った：進める指示を取り下げる。</summary>
    public bool Hold(string id, int no) => Change(id, no, n =>
    {
        n.BossApproved = false;
        n.Approval = "待った";
        n.ApprovalWhen = Stamp();
    });

    /// <summary>直ったことの確認（外すと確認の日時も消す）。</summary>
    public bool Check(string id, int no, bool checkedByBoss) => Change(id, no, n =>
    {
        n.BossChecked = checkedByBoss;
        n.CheckedWhen = checkedByBoss ? Stamp() : "";
    });

    private bool Change(string id, int no, Action<ReportNote> change)
    {
        var note = Items.FirstOrDefault(r => r.Id == id)?.Notes.FirstOrDefault(n => n.No == no);
        if (note is null) return false;
        change(note);
        return true;
    }

    private static string Stamp() => DateTime.Now.ToString("yyyy-MM-dd HH:mm");
}
