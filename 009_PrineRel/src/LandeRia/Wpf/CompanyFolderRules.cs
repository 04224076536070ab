/*
 * Checks a customer's network share, given as an IPv4 address and a share name. Check runs three
 * tests in order: it parses the path, probes that it can write there, and then tests the free
 * space. It returns a Japanese message for the first test that fails, or null when all pass.
 * Warning is separate and flags free space between the required and the recommended amount.
 */
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using AltaRo;

namespace LandeRia.Wpf;

/// <summary>
/// 顧客が用意する共有フォルダーの見方です。
/// </summary>
public static class CompanyFolderRules
{
    /// <summary>
    /// Decimal units (100 × 10^9 bytes), matching FreeText's division by 1000.
    /// </summary>
    public const long MinimumFreeBytes = 100L * 1000 * 1000 * 1000;       // 100GB 以上は必須
    public const long RecommendedFreeBytes = 1000L * 1000 * 1000 * 1000; // 1TB 以上はおすすめ

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetDiskFreeSpaceExW(string directory, out ulong freeForUser,
        out ulong total, out ulong totalFree);

    /// <summary>
    /// The dot count is also needed because IPAddress.TryParse accepts shorthand such as "10.1" as
    /// IPv4.
    /// </summary>
    public static bool IsIpv4(string text) =>
        IPAddress.TryParse(text.Trim(), out var address) && address.AddressFamily == AddressFamily.InterNetwork
        && text.Trim().Count(c => c == '.') == 3;

    /// <summary>
    /// Rejects blank text and characters Windows forbids in names, including both slashes.
    /// </summary>
    public static bool IsShareName(string text) => text.Trim().Length > 0 && text.Trim().IndexOfAny("\\/:*?\"<>|".ToCharArray()) < 0;

    /// <summary>フォルダーの場所 `\\IP\共有名\受取箱` です。</summary>
    public static string Compose(string ip, string share) =>
        IsIpv4(ip) && IsShareName(share) ? $"\\\\{ip.Trim()}\\{share.Trim()}\\IXVOFEN" : "";

    public static bool TryParse(string folder, out string ip, out string share)
    {
        ip = share = "";
        if (!folder.StartsWith("\\\\", StringComparison.Ordinal)) return false;
        var rest = folder[2..].Split('\\', StringSplitOptions.RemoveEmptyEntries);
        if (rest.Length < 2 || !IsIpv4(rest[0])) return false;
        ip = rest[0];
        share = rest[1];
        return true;
    }

    public static long? FreeBytes(string folder)
    {
        // The free-space call is Windows' own; elsewhere the space is unknown (009 also runs on Linux).
        if (!OperatingSystem.IsWindows()) return null;
        // The Win32 call wants a trailing backslash on a UNC path, so exactly one is ensured.
        var root = folder.TrimEnd('\\') + "\\";
        if (!GetDiskFreeSpaceExW(root, out var free, out _, out _)) return null;
        // Clamps the unsigned result into long.
        return (long)Math.Min(free, (ulong)long.MaxValue);
    }

    public static string FreeText(long bytes) => $"{bytes / 1000.0 / 1000 / 1000 / 1000:0.0} TB";

    /// <summary>空きが必須の 100GB 以上あるかを調べます。</summary>
    public static string? Check(string folder)
    {
        if (!TryParse(folder, out var ip, out var share))
            return "共有先の IP アドレスと共有名を入れてください。";
        // Any non-null result from the probe counts as failure, and its text is dropped.
        if (NwsPaths.CheckRootWritable(folder) is not null)
            return $"共有先（\\\\{ip}\\{share}）に書き込めません。IP アドレスと共有名、共有の書き込みの許可をご確認ください。";
        var free = FreeBytes(folder);
        if (free is null) return "空き容量を確かめられませんでした。共有の設定をご確認ください。";
        if (free < MinimumFreeBytes) return $"空きが {FreeText(free.Value)} です。空きが 100 GB 以上ある所を選んでください（必須）。";
        return null;
    }

    /// <summary>置く所を決めた時の扱いを返します（null は何も出さない）。</summary>
    public static string? Warning(long? freeBytes)
    {
        // Only free space in [100 GB, 1 TB) gets a message; for example, 500 GB shows "0.5 TB".
        if (freeBytes is not { } f || f >= RecommendedFreeBytes || f < MinimumFreeBytes) return null;
        return $"空きが {FreeText(f)} です。この場所に置けますが、空きが 1TB 以上ある所をおすすめします。";
    }
}
