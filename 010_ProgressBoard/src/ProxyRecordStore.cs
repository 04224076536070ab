using System.Text.Encodings.Web;
using System.Text.Json;

namespace ProgressBoard;

/// <summary>AI が本人の OK で代わりに返事を書いた（または書かなかった）一件の監査記録。</summary>
public sealed class ProxyRecord
{
    public string Id { get; set; } = "";
    public string TaskId { get; set; } = "";
    public string User { get; set; } = "";
    public string OfferedAt { get; set; } = "";
    public string Proposal { get; set; } = "";
    public string Decision { get; set; } = "";
    public string DecidedAt { get; set; } = "";
    public string PostedText { get; set; } = "";
    public string PostedAt { get; set; } = "";
    public string DueAtProxy { get; set; } = "";
    public string HandleDateSet { get; set; } = "";
}

/// <summary>代行の記録（一件一行の JSON。足すだけで書き換えない）。既定の置き場は data.json と同じ共有フォルダ。</summary>
public sealed class ProxyRecordStore(string? path)
{
    public const string FileName = "代行の記録.jsonl";

    private static readonly JsonSerializerOptions Json = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    private string FilePath => path ?? AltaRo.NwsPaths.SharedFile("プロジェクト管理", FileName);

    public void Append(ProxyRecord record)
    {
        var file = FilePath;
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file))!);
        File.AppendAllText(file, JsonSerializer.Serialize(record, Json) + "\n");
    }

    /// <summary>すべての記録。読めない行は飛ばす。</summary>
    public IReadOnlyList<ProxyRecord> All()
    {
        var file = FilePath;
        if (!File.Exists(file)) return Array.Empty<ProxyRecord>();
        var list = new List<ProxyRecord>();
        foreach (var line in File.ReadLines(file).Where(l => l.Trim().Length > 0))
        {
            try { if (JsonSerializer.Deserialize<ProxyRecord>(line, Json) is { } r) list.Add(r); }
            catch (JsonException) { }
        }
        return list;
    }
}
