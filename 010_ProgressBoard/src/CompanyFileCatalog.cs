/*
 * Keeps a per-board catalog of versioned company files and decides whether an AI feature may
 * reference one of them. Read and Write move the catalog state in and out of a board. TryPublish
 * validates a publish command, replays earlier results by operation id, and adds the new version
 * as latest while clearing the latest flag on earlier versions with the same tenant,
 * classification and title. AuthorizeAiReference then checks a stored record against the caller's
 * access for a given day.
 */
using System.Text.Json.Serialization;

namespace ProgressBoard;

/// <summary>会社ファイルカタログ。</summary>
public static class CompanyFileCatalog
{
    public const string ExtensionKey = "NWS会社ファイル_v1";

    /// <summary>
    /// Read and Write both go through BoardExtensionState with the same ExtensionKey, so state
    /// written by one is found by the other.
    /// </summary>
    public static CompanyFileCatalogState Read(BoardData board) => BoardExtensionState.ReadExtension<CompanyFileCatalogState>(board, ExtensionKey);

    public static void Write(BoardData board, CompanyFileCatalogState state) => BoardExtensionState.WriteExtension(board, ExtensionKey, state);

    /// <summary>同一 OperationId は既存版へ返す。参照ファイルは置換しない。</summary>
    public static bool TryPublish(CompanyFileCatalogState state, CompanyFilePublishCommand command, out CompanyFileRecord record, out string error)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(command);
        // The replay lookup runs before any validation, so a retried operation returns the stored
        // record even if the other fields now differ; SingleOrDefault throws if two records share
        // the operation id and tenant.
        record = state.Files.SingleOrDefault(x => x.OperationId == command.OperationId && x.TenantId == (command.TenantId ?? "").Trim()) ?? new();
        if (record.FileId != Guid.Empty) { error = ""; return true; }
        var tenant = (command.TenantId ?? "").Trim(); var classification = (command.Classification ?? "").Trim();
        var title = (command.Title ?? "").Trim(); var version = (command.Version ?? "").Trim();
        var effective = (command.EffectiveOn ?? "").Trim(); var expires = (command.ExpiresOn ?? "").Trim();
        // Limits apply to the trimmed values, so a title of 160 characters plus surrounding spaces
        // still passes.
        if (tenant.Length is < 1 or > 120 || classification.Length is < 1 or > 120 || title.Length is < 1 or > 160 || version.Length is < 1 or > 80 || command.OperationId == Guid.Empty)
        { error = "会社ファイルのtenant・分類・名称・版数・操作識別子を確認してください。"; return false; }
        if (command.SizeBytes < 0 || !DateOnly.TryParseExact(effective, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var effectiveOn))
        { error = "施行日と容量を確認してください。"; return false; }
        // An empty expiry means no expiry; an expiry on the effective date itself is accepted.
        if (expires.Length > 0 && (!DateOnly.TryParseExact(expires, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var expiresOn) || expiresOn < effectiveOn))
        { error = "有効期限は施行日以降の日付で入力してください。"; return false; }
        // Comparison is exact and case-sensitive on trimmed values, so "v1" and "V1" count as
        // different versions.
        if (state.Files.Any(x => x.TenantId == tenant && x.Classification == classification && x.Title == title && x.Version == version))
        { error = "同じ会社ファイルの版数が既に登録されています。"; return false; }
        // Demotion happens only after every check has passed, so a rejected publish leaves
        // existing latest flags untouched.
        foreach (var current in state.Files.Where(x => x.TenantId == tenant && x.Classification == classification && x.Title == title && x.IsLatest))
            current.IsLatest = false;
        record = new CompanyFileRecord { FileId = Guid.NewGuid(), TenantId = tenant, Classification = classification,
            Title = title, Version = version, EffectiveOn = effective, Visibility = command.Visibility, SizeBytes = command.SizeBytes,
            ExpiresOn = expires, IsLatest = true, OperationId = command.OperationId };
        state.Files.Add(record); error = ""; return true;
    }

    /// <summary>
    /// Checks run in a fixed order and the first failure decides the code: tenant, latest flag,
    /// effective date, expiry, then visibility.
    /// </summary>
    public static CompanyFileReferenceDecision AuthorizeAiReference(CompanyFileRecord record, CompanyFileAccess access, DateOnly today)
    {
        ArgumentNullException.ThrowIfNull(record); ArgumentNullException.ThrowIfNull(access);
        if (!string.Equals(record.TenantId, access.TenantId, StringComparison.Ordinal)) return new(CompanyFileReferenceCode.TenantDenied);
        if (!record.IsLatest) return new(CompanyFileReferenceCode.NotLatest);
        // A stored date that does not parse counts as not yet effective; a file effective today is
        // allowed.
        if (!DateOnly.TryParseExact(record.EffectiveOn, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var effectiveOn) || effectiveOn > today)
            return new(CompanyFileReferenceCode.NotEffective);
        // An unparseable expiry counts as expired, while a file expiring today is still allowed.
        if (record.ExpiresOn.Length > 0 && (!DateOnly.TryParseExact(record.ExpiresOn, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var expiresOn) || expiresOn < today))
            return new(CompanyFileReferenceCode.Expired);
        // Unknown visibility values are denied.
        var allowed = record.Visibility switch
        {
            CompanyFileVisibility.Employees => access.UserId > 0,
            CompanyFileVisibility.ProjectMembers => access.IsProjectMember,
            CompanyFileVisibility.Administrators => access.IsAdministrator,
            _ => false
        };
        return new(allowed ? CompanyFileReferenceCode.Allowed : CompanyFileReferenceCode.VisibilityDenied);
    }
}

public sealed record CompanyFilePublishCommand(
    string TenantId,
    string Classification,
    string Title,
    string Version,
    string EffectiveOn,
    CompanyFileVisibility Visibility,
    long SizeBytes,
    string ExpiresOn,
    Guid OperationId);

public sealed record CompanyFileAccess(string TenantId, int UserId, bool IsAdministrator, bool IsProjectMember);

public sealed record CompanyFileReferenceDecision(CompanyFileReferenceCode Code)
{
    public bool Allowed => Code == CompanyFileReferenceCode.Allowed;
}

public sealed record CompanyFileRecord
{
    public Guid FileId { get; init; }
    public string TenantId { get; init; } = "";
    public string Classification { get; init; } = "";
    public string Title { get; init; } = "";
    public string Version { get; init; } = "";
    public string EffectiveOn { get; init; } = "";
    public CompanyFileVisibility Visibility { get; init; }
    public long SizeBytes { get; init; }
    public string ExpiresOn { get; init; } = "";
    /// <summary>
    /// Settable, unlike the other properties, so TryPublish can demote older versions in place.
    /// </summary>
    public bool IsLatest { get; set; }
    public Guid OperationId { get; init; }
}
