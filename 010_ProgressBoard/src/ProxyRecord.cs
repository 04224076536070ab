using System.Text.Json;

namespace ProgressBoard;

/// <summary>AI が本人に代わって返事を出した（または出さなかった）一件の監査記録。日時は yyyy-MM-dd HH:mm。</summary>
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

/// <summary>代行の監査記録の置き場（既定は共有の「プロジェクト管理/代行記録.json」）。足すだけで消さない。</summary>
public sealed class ProxyRecordStore
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    private readonly string path;

    /// <summary>
    /// A given path replaces the shared default entirely.
    /// </summary>
    public ProxyRecordStore(string? path = null) => this.path = path ?? AltaRo.NwsPaths.SharedFile("プロジェクト管理", "代行記録.json");

    /// <summary>読めない時は空（監査の一覧が画面を止めない）。</summary>
    public IReadOnlyList<ProxyRecord> All()
    {
        // A missing file or a literal null both give an empty list, just as a read error does.
        try { return File.Exists(path) ? JsonSerializer.Deserialize<List<ProxyRecord>>(File.ReadAllText(path), Json) ?? new() : new(); }
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException) { return new List<ProxyRecord>(); }
    }

    public void Append(ProxyRecord record)
    {
        // All returns an empty list when the file cannot be read; in that case the list written
        // holds only this record.
        var all = All().ToList();
        all.Add(record);
        NonDestructiveFile.WriteText(path, JsonSerializer.Serialize(all, Json), "代行記録更新前", p =>
        {
            if (JsonSerializer.Deserialize<List<ProxyRecord>>(File.ReadAllText(p), Json) is null)
                throw new InvalidDataException("代行記録を確認できませんでした。");
        });
    }
}
