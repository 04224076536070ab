/*
 * Finds where company data lives and refuses to continue when no root is chosen or the root cannot
 * be written. It warns when free space is low and builds a per-user settings folder on the local
 * machine.
 */
using LandeRia.Wpf;
using AltaRo;

namespace PrineRel;

public static class A09CompanyStorage
{
    public static string ResolveCompanyRoot() { var root = NwsPaths.ChosenRoot; if (string.IsNullOrWhiteSpace(root)) throw new InvalidOperationException("会社の置き場がまだ決まっていません。共通ログインの会社設定で、共有先を設定してから開いてください。"); if (NwsPaths.CheckRootWritable(root) is not null) throw new InvalidOperationException("会社の保存先（" + root + "）に書き込めません。社内のネットワークと NAS の電源、共有の書き込みの許可をご確認ください。"); return root; }
    /// <summary>
    /// The threshold is 10^12 bytes. For example, 250,000,000,000 free bytes gives a notice showing
    /// 250 GB, with integer division truncating the value.
    /// </summary>
    public static string? FreeNotice(long? freeBytes) => freeBytes is { } free && free < 1_000_000_000_000 ? $"会社の保存先の空きが少なくなっています（今 {free / 1_000_000_000:N0} GB）。1 TB 以上をおすすめします。" : null;
    /// <summary>
    /// IO and access errors give no notice rather than failing.
    /// </summary>
    public static string? FreeNoticeFor(string companyRoot) { try { return FreeNotice(CompanyFolderRules.FreeBytes(companyRoot)); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; } }
    public static string ResolveSharedDataRoot() { var root = ResolveCompanyRoot(); var path = NwsPaths.SharedDataFolder("AIメール"); var ng = NwsPaths.CheckRootWritable(path); if (ng is not null) throw new InvalidOperationException(ng); return path; }
    /// <summary>
    /// GUIDs in "N" format are 32 hex digits without hyphens.
    /// </summary>
    public static string AdminPrivateRoot(Guid tenantId, Guid userId) => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IXVOFEN", "A09_AIメール", "mailbox-settings", tenantId.ToString("N"), userId.ToString("N"));
}
