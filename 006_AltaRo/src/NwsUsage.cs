using System.Text.Json;

namespace AltaRo;

/// <summary>AIを使った記録（AI使用量.json）。</summary>
public sealed class NwsUsage
{
    public const string FileName = "AI使用量.json";

    public List<UsageRecord> Records { get; set; } = new();

    public static NwsUsage Load(string appName)
    {
        var path = NwsPaths.SharedFile(appName, FileName);
        if (!File.Exists(path)) return new NwsUsage();
        var u = JsonSerializer.Deserialize<NwsUsage>(File.ReadAllText(path)) ?? new NwsUsage();
        u.Records ??= new();
        return u;
    }

    /// <summary>読めたら真。読めなければ偽と空の記録。</summary>
    public static bool TryLoad(string appName, out NwsUsage usage)
    {
        try { usage = Load(appName); return true; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            usage = new NwsUsage();
            return false;
        }
    }

    /// <summary>管理者の画面に出す、今月の使用量の1行。単価が決まっていれば円も出す。</summary>
    public string AdminLine(DateTime now, BrilevioPlugins plugins)
    {
        var start = new DateTime(now.Year, now.Month, 1);
        var month = Records.Where(r => DateTime.TryParse(r.At, out var t) && t >= start && t <= now).ToList();
        var tokens = month.Sum(r => (long)r.EffectiveTokens);
        var line = $"今月 {month.Count} 回　{tokens:N0} トークン";
        return plugins.YenPer1000Tokens > 0 ? line + $"　（約 {tokens / 1000m * plugins.YenPer1000Tokens:N0} 円）" : line;
    }
}

/// <summary>AIを1回使った記録。</summary>
public sealed class UsageRecord
{
    /// <summary>使った時刻。</summary>
    public string? At { get; set; }

    /// <summary>使った人。</summary>
    public string? User { get; set; }

    /// <summary>数える分のトークン。</summary>
    public int EffectiveTokens { get; set; }
}
