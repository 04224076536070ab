using System.Collections.Generic;
using System.Linq;

namespace A12.PcDiagnostic;

/// <summary>
/// この PC を読んだ結果。読めなかった項目は「未確認（理由）」の文字で持ち、数値は null のまま。
/// </summary>
public sealed class PcReadout
{
    public string Os { get; set; } = "未確認";
    public string Architecture { get; set; } = "未確認";
    public string Cpu { get; set; } = "未確認";
    public string Memory { get; set; } = "未確認";
    public string Disk { get; set; } = "未確認";
    public string SampleStorage { get; set; } = "未確認";
    public int? LogicalCores { get; set; }
    public long? TotalMemoryMiB { get; set; }
    public long? AvailableMemoryMiB { get; set; }
    public long? SampleDiskFreeMiB { get; set; }
    public bool DiagnosticSupported { get; set; }
    public bool AppOsSupported { get; set; }

    private IEnumerable<(string Name, string Value)> Items() =>
    [
        ("Windows の版", Os), ("OS の種類", Architecture), ("CPU", Cpu),
        ("メモリ", Memory), ("空き容量", Disk), ("試験用の一時保存先", SampleStorage),
    ];

    private static bool Unconfirmed(string value) => value.StartsWith("未確認", StringComparison.Ordinal);

    /// <summary>読めなかった項目の数。</summary>
    public int UnconfirmedCount => Items().Count(x => Unconfirmed(x.Value));

    /// <summary>
    /// 確かめられた項目を並べ、未確認の項目は数と理由を出す。
    /// beforeSample のときは速さの判定を出さない（動作確認がまだ）。最後に次にすることを出す。
    /// </summary>
    public string ToDisplay(bool beforeSample, SampleResult? sample)
    {
        var lines = new List<string> { "確認できた項目" };
        lines.AddRange(Items().Where(x => !Unconfirmed(x.Value)).Select(x => "・" + x.Name + "：" + x.Value));
        lines.Add("未確認の項目：" + UnconfirmedCount + " 件");
        lines.AddRange(Items().Where(x => Unconfirmed(x.Value)).Select(x => "・" + x.Name + "：" + x.Value));
        if (!beforeSample) lines.Add(PerformanceGrade.Evaluate(this, sample!));
        lines.Add(TrialGuidance.For(this, sample!));
        return string.Join("\n", lines);
    }
}
