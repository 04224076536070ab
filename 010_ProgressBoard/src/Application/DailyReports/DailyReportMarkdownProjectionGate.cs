namespace ProgressBoard.Application.DailyReports;

/// <summary>
/// DailyReport Markdown 출력 자체를 시작하기 전에 type/snapshot authority 준비 상태를 확정하는 닫힌 공급자 계약이다.
/// </summary>
public sealed class DailyReportMarkdownProjectionGate
{
    private readonly IDailyReportMarkdownTypeAuthority _typeAuthority;
    private readonly IDailyReportMarkdownSnapshotSource _snapshotSource;

    public DailyReportMarkdownProjectionGate(
        IDailyReportMarkdownTypeAuthority typeAuthority,
        IDailyReportMarkdownSnapshotSource snapshotSource)
    {
        _typeAuthority = typeAuthority ?? throw new ArgumentNullException(nameof(typeAuthority));
        _snapshotSource = snapshotSource ?? throw new ArgumentNullException(nameof(snapshotSource));
    }

    /// <summary>
    /// type 또는 snapshot authority가 준비되기 전까지 fail-closed 결과를 반환하고,
    /// 준비된 경우에는 출력 파이프라인이 시작할 수 있는 닫힌 준비 결과만 반환한다.
    /// </summary>
    public DailyReportMarkdownProjectionGateResult Begin(
        DailyReportMarkdownProjectionRequest request)
    {
        // Zero or negative versions are rejected, so version 1 is the lowest accepted value.
        if (request is null
            || request.TenantId == Guid.Empty
            || request.DailyReportId == Guid.Empty
            || request.ReportVersion <= 0)
        {
            return new DailyReportMarkdownTypeUnavailable(
                "DR_MARKDOWN_REQUEST_INVALID");
        }

        DailyReportMarkdownTypeBinding? type;
        try
        {
            // Any exception from the type authority is collapsed into the same code as a missing
            // type, so callers cannot tell the two apart.
            type = _typeAuthority.Resolve(request.TenantId);
        }
        catch
        {
            return new DailyReportMarkdownTypeUnavailable(
                "DR_MARKDOWN_TYPE_UNAVAILABLE");
        }

        // A resolved binding is not enough; the tenant's format must also be adopted before export
        // may start.
        if (type is null || !type.IsAdopted())
        {
            return new DailyReportMarkdownTypeUnavailable(
                "DR_MARKDOWN_TYPE_UNAVAILABLE");
        }

        DailyReportMarkdownSnapshot? snapshot;
        try
        {
            // Any exception from the snapshot source becomes a refusal code, so a read failure
            // never reaches the caller as an exception.
            snapshot = _snapshotSource.Read(request);
        }
        catch
        {
            return new DailyReportMarkdownSnapshotUnavailable(
                "DR_MARKDOWN_AUTHORITY_DENIED");
        }

        // The snapshot must echo the requested tenant, report and version exactly; a source that
        // returns a different version or another tenant's snapshot is refused rather than
        // exported.
        if (snapshot is null
            || snapshot.TenantId != request.TenantId
            || snapshot.DailyReportId != request.DailyReportId
            || snapshot.ReportVersion != request.ReportVersion
            || string.IsNullOrWhiteSpace(snapshot.RevisionSnapshotHash))
        {
            return new DailyReportMarkdownSnapshotUnavailable(
                "DR_MARKDOWN_AUTHORITY_DENIED");
        }

        // Only this path carries both the binding and the snapshot, so a ready result never holds
        // a null type or snapshot.
        return new DailyReportMarkdownProjectionReady(type, snapshot);
    }
}

/// <summary>
/// Markdown 헤더 template이 필요로 하는 저장소 근거와 개정 해시만 담은 읽기 전용 스냅샷.
/// </summary>
public sealed record DailyReportMarkdownSnapshot(
    Guid TenantId,
    Guid DailyReportId,
    long ReportVersion,
    string RevisionSnapshotHash);

/// <summary>
/// 출력 authority 준비 여부를 분기하는 닫힌 결과.
/// </summary>
public abstract record DailyReportMarkdownProjectionGateResult;

public sealed record DailyReportMarkdownTypeUnavailable(
    string Code) : DailyReportMarkdownProjectionGateResult;

public sealed record DailyReportMarkdownSnapshotUnavailable(
    string Code) : DailyReportMarkdownProjectionGateResult;

public sealed record DailyReportMarkdownProjectionReady(
    DailyReportMarkdownTypeBinding Type,
    DailyReportMarkdownSnapshot Snapshot) : DailyReportMarkdownProjectionGateResult;
