/*
 * Adds the own-company row to the partner ledger in a folder once, guarded by a mark file and an
 * exclusive lock file. The mark is checked before and after taking the lock, so a concurrent start
 * that finished first wins, and a second opener's failure to get the lock ends in null. Blank
 * names or folders return null before any disk access. The listed IO, access, state and JSON
 * errors return null without a mark, so the next start tries again.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace ProgressBoard;

/// <summary>
/// 会社を起こすとき、その会社の「自社」を本体 business.mpartner
/// （ProgressBoard.exe・PartnerMaster）へ一度だけ入れる落ち方。
/// </summary>
public static class OwnCompanySeed
{
    /// <summary>自社を入れた印（何を、いつ）。</summary>
    public const string MarkFile = "自社を自動で作った印.json";

    /// <summary>入れている最中の目印（同時に走らせないための鍵）。</summary>
    public const string LockFile = ".自社を作る中";

    /// <summary>
    /// 台帳に自社が無ければ入れ、印を置く。印があれば何もしない。
    /// 入れた行のコードを返す。入れなかった時は null。
    /// </summary>
    public static string? EnsureOwnCompany(string folder, string companyName, DateTime now)
    {
        string name = companyName?.Trim() ?? "";
        if (name.Length == 0 || string.IsNullOrWhiteSpace(folder)) return null;
        try
        {
            Directory.CreateDirectory(folder);

            // 印が付いていれば終わり（一度きり）。
            string mark = Path.Combine(folder, MarkFile);
            if (File.Exists(mark)) return null;

            using FileStream lockHandle = new(Path.Combine(folder, LockFile),
                FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);

            // ガードの中で、もう一度だけ印を見る（並行してきた別の起動が先に終えたかもしれない）。
            if (File.Exists(mark)) return null;

            // Reached only while holding the lock. If a row is already flagged as own company,
            // null is returned without writing the mark, so the check runs again on every start.
            PartnerMaster master = PartnerMaster.Load(folder);
            // すでに自社が台帳にあるなら入れず、印も取らない。
            if ((master.Items ?? new()).Any(x => x.IsOwnCompany)) return null;

            Partner added = master.Add(name, isOwnCompany: true, isClosed: false, kind: "自社");
            if (!master.Save(folder, scopedMarkPath: null).Saved) return null; // 保存できなかった時は印を取らない。

            // Written last, only after Save reports success. The timestamp comes from the caller's
            // now, not from the clock.
            File.WriteAllText(mark, JsonSerializer.Serialize(new
            {
                入れた日時 = now.ToString("yyyy-MM-ddTHH:mm:ss"),
                会社の名前 = name,
                入れた行 = added.Code,
            }));
            return added.Code;
        }
        catch (Exception ex)
            when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or JsonException)
        {
            // 印を取らないので、次の起動でもう一度やり直す。
            return null;
        }
    }
}
