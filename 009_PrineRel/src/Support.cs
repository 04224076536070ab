/*
 * Checks that a test launch keeps its sandbox, data and auth folders as full local paths, away
 * from the company, system-drive and application-data folders. It also maps loopback share paths
 * back to local drives. Containment is decided by normalizing with GetFullPath and comparing on
 * directory-separator boundaries, ignoring case. Separately, it fetches the company's current
 * employee addresses with the signed-in session and wraps them in a snapshot for membership
 * checks. Any failure in that fetch surfaces as one employee-directory-unavailable exception.
 */
using System.Net.Http.Json;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using LandeRia.Storage;
using AltaRo;

namespace PrineRel;

public static class A09TestSandbox
{
    public const string SandboxVariable = "BRILEVIO_A09_TEST_SANDBOX";
    public const string RefusedText = "試験の置き場が正しく指定されていないため、開きませんでした。";

    /// <summary>
    /// The base directory must lie under the parent of the test folder. Example: testLocal
    /// D:\work\test has parent D:\work, so base D:\work\app passes, but D:\workshop\app fails
    /// because a separator is appended before comparing. A test folder directly under a drive root
    /// is refused, because its parent is the root.
    /// </summary>
    public static bool AllowsLocalSynthetic(string testLocal, string baseDirectory)
    {
        if (string.IsNullOrWhiteSpace(testLocal) || string.IsNullOrWhiteSpace(baseDirectory)) return false;
        try
        {
            // Trailing separators are trimmed first so that GetDirectoryName returns the real
            // parent rather than the folder itself.
            var full = Path.GetFullPath(testLocal.Trim()).TrimEnd('\\', '/');
            var parent = Path.GetDirectoryName(full);
            if (string.IsNullOrEmpty(parent) || Path.GetPathRoot(parent) == parent) return false;
            var prefix = Path.GetFullPath(baseDirectory).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            return prefix.StartsWith(parent.TrimEnd('\\', '/') + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { return false; }
    }

    public static string LocalSyntheticDataRoot(string testLocal)
        => Path.Combine(Path.GetFullPath(testLocal.Trim()), "IXVOFEN", "A09_AIメール_試験");

    /// <summary>会社の置き場（\\127.0.0.1 などの共有名なら、このパソコン上の置き場へ読み直したもの）が
    /// 試験の置き場の親より下にあるときだけ、それを返す。確かめられないときは与えた既定を返す。</summary>
    /// <param name="testLocal">試験の置き場。</param>
    /// <param name="companyRoot">会社の置き場。</param>
    /// <param name="fallback">対応づけを使わないときの既定。</param>
    public static string? LocalSyntheticPartnerRoot(string? testLocal, string? companyRoot, string? fallback)
    {
        try
        {
            var localParent = Path.GetDirectoryName(Path.GetFullPath(testLocal!.Trim())
                .TrimEnd('\\', '/'));
            if (string.IsNullOrEmpty(localParent) || string.IsNullOrWhiteSpace(companyRoot)) return fallback;
            // Only share paths are rewritten; a share that is not a loopback drive share maps to
            // null and so yields the fallback.
            var candidate = companyRoot.StartsWith(@"\\", StringComparison.Ordinal)
                ? LoopbackShareToLocal(companyRoot) : companyRoot;
            if (candidate is null) return fallback;
            var candidatePrefix = Path.GetFullPath(candidate).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            return candidatePrefix.StartsWith(localParent.TrimEnd('\\', '/') + Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase) ? candidate : fallback;
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { return fallback; }
    }

    /// <summary>\\127.0.0.1\X$\… または \\localhost\X$\… を、このパソコン上の X:\… へ読み直す。
    /// それ以外の見え方や「..」を含むものは null を返す。</summary>
    public static string? LoopbackShareToLocal(string unc)
    {
        var match = System.Text.RegularExpressions.Regex.Match(unc,
            @"^\\\\(127\.0\.0\.1|localhost)\\([A-Za-z])\$(\\.*)?$",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        if (!match.Success) return null;
        var rest = match.Groups[3].Success ? match.Groups[3].Value : @"\";
        return rest.Contains(@"\..", StringComparison.Ordinal)
            ? null : match.Groups[2].Value.ToUpperInvariant() + ":" + rest;
    }

    /// <summary>
    /// The no-browser flag counts only when it is exactly "1"; values such as "true" do not make
    /// this a test launch.
    /// </summary>
    public static bool IsTestLaunch(bool testMode, string? noBrowserFlag)
        => testMode || string.Equals(noBrowserFlag, "1", StringComparison.Ordinal);

    /// <summary>
    /// Returns null when every rule holds, or else the first broken rule as a message. The checks
    /// run in order: full path, not a share, outside the company folder, outside IXVOFEN on the
    /// system drive, and outside application data. After that, DataRoot must be inside the sandbox,
    /// and AuthRoot too, but only when authRequired.
    /// </summary>
    public static string? Check(string? sandbox, string dataRoot, string? authRoot, bool authRequired, string? companyRoot = null)
    {
        if (string.IsNullOrWhiteSpace(sandbox) || !Path.IsPathFullyQualified(sandbox)) return "sandbox is not set as a full path";
        var sb = Normalize(sandbox);
        if (sb.StartsWith(@"\\", StringComparison.Ordinal)) return "sandbox must not be a network share";
        if (!string.IsNullOrWhiteSpace(companyRoot) && IsUnder(sb, Normalize(companyRoot))) return "sandbox must not be inside the company folder";
        // システムドライブの IXVOFEN やアプリケーションデータの内側を置き場として指すことを拒む。
        var systemRoot = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows)) ?? @"C:\";
        if (IsUnder(sb, Normalize(Path.Combine(systemRoot, "IXVOFEN"))))
            return "sandbox must not be inside the IXVOFEN folder on the system drive";
        foreach (var forbidden in new[] {
            Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolder.CommonApplicationData,
            Environment.SpecialFolder.ApplicationData })
            if (IsUnder(sb, Normalize(Environment.GetFolderPath(forbidden))))
                return "sandbox must not be inside the user's or the machine's application data";
        if (string.IsNullOrWhiteSpace(dataRoot) || !Path.IsPathFullyQualified(dataRoot) || !IsUnder(Normalize(dataRoot), sb)) return "DataRoot must be a full path inside the sandbox";
        if (authRequired &&
            (string.IsNullOrWhiteSpace(authRoot) || !Path.IsPathFullyQualified(authRoot) || !IsUnder(Normalize(authRoot), sb)))
            return "AuthRoot must be a full path inside the sandbox";
        return null;
    }

    public static string? CompanyRootOrNull()
    {
        // IO or permission errors from the company root lookup become null, which makes Check skip
        // the company-folder rule.
        try { return NwsPaths.ChosenRoot; } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    // 置き場を確かめられないときは元の文字列を返す。
    private static string Normalize(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return "";
        try { return Path.TrimEndingDirectorySeparator(Path.GetFullPath(path)); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { return path; }
    }

    // 包含の確かめは、置き場の区切りで相対の道筋をたどれる場合にだけ成功する。名称の前方一致で
    // 置き場の外の兄弟を置き場と誤認しない（root が空のときも成功しない）。
    private static bool IsUnder(string path, string root)
        => root.Length > 0 &&
           (string.Equals(path, root, StringComparison.OrdinalIgnoreCase) ||
            path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));
}

public sealed class EmployeeDirectoryUnavailableException() : Exception("会社の社員の一覧を確かめられないため送れません。");

/// <summary>会社の現員のアドレスの表。</summary>
public sealed class ActiveEmployeeSnapshot(Guid tenantId, IReadOnlySet<string> activeAddresses)
{
    /// <summary>
    /// A snapshot with an empty tenant id never contains any address; the lookup trims the input,
    /// and with the set Snapshot builds it ignores case.
    /// </summary>
    public bool Contains(string? email) => tenantId != Guid.Empty
        && PartnerMailMatch.SameAddress(email, email) && activeAddresses.Contains(email!.Trim());
}

/// <summary>会社の現員の一覧を読む。</summary>
public sealed class ActiveEmployeeDirectory(HttpClient http, CentralLoginAccessor login)
{
    public const string PeoplePath = "/api/v3/apps/customer-mail-ai/people";

    /// <summary>
    /// Asks the central server for the company's active employees now, with the signed-in session.
    /// No session, no answer, or another company's list leaves the directory unavailable.
    /// </summary>
    public ActiveEmployeeSnapshot Snapshot()
    {
        // Without signed-in values no request is sent at all.
        var v = login.Values ?? throw new EmployeeDirectoryUnavailableException();
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, PeoplePath)
            {
                Content = JsonContent.Create(new { v.SessionHandle, v.TenantId, v.UserId, v.DeviceId, v.SessionGeneration, v.DeviceGeneration })
            };
            // Send is synchronous, so the calling thread waits for the server's answer.
            using var response = http.Send(request);
            if (!response.IsSuccessStatusCode) throw new EmployeeDirectoryUnavailableException();
            var people = JsonSerializer.Deserialize<ActivePeople>(response.Content.ReadAsStream(), new JsonSerializerOptions(JsonSerializerDefaults.Web));
            // A list for another tenant is refused, so addresses are only checked against the
            // session's own company.
            if (people is null || people.TenantId != v.TenantId) throw new EmployeeDirectoryUnavailableException();
            // Blank entries are dropped and the rest trimmed into a case-insensitive set, so
            // duplicates differing only by case collapse into one.
            return new ActiveEmployeeSnapshot(people.TenantId, (people.ActiveAddresses ?? [])
                .Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim()).ToHashSet(StringComparer.OrdinalIgnoreCase));
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or InvalidOperationException)
        {
            // HTTP, cancellation, JSON and invalid-operation errors all become this one exception,
            // so callers handle a single unavailable case; other exception types pass through.
            throw new EmployeeDirectoryUnavailableException();
        }
    }

    /// <summary>The central server's answer: the company and its active employees' addresses.</summary>
    private sealed record ActivePeople(Guid TenantId, string[]? ActiveAddresses);
}
