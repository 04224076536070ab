/*
 * A repository contract that creates, reads back and restarts project basic info storage, with a
 * fault point passed to every create. Its command record, outcome set and ordered fault points are
 * declared alongside it.
 */
using ProgressBoard.Core.Identity;
using ProgressBoard.Domain.Common;
using ProgressBoard.Domain.Project;

namespace ProgressBoard.Application.Project;

public interface IProjectBasicInfoRepositoryConformanceCandidate
{
    ValueTask<ProjectBasicInfoRepositoryCreateReceipt> CreateAsync(
        ProjectBasicInfoRepositoryCreateCommand command,
        ProjectBasicInfoRepositoryFaultPoint faultPoint,
        CancellationToken cancellationToken);

    ValueTask<ProjectBasicInfoStoredSnapshot> GetAsync(
        TenantId tenantId,
        ResourceId projectId,
        ResourceId basicInfoId,
        CancellationToken cancellationToken);

    ValueTask RestartAsync(CancellationToken cancellationToken);
}

/// <summary>
/// As a positional record, two commands with equal fields compare equal; IdempotencyKey is the only
/// nullable member.
/// </summary>
public sealed record ProjectBasicInfoRepositoryCreateCommand(
    TenantId TenantId,
    ResourceId ProjectId,
    ResourceId BasicInfoId,
    int CommonUserId,
    string Department,
    string BusinessTitle,
    string Responsibility,
    ReceiptCode UpdateChannel,
    string? IdempotencyKey);

/// <summary>
/// This adds OutcomeUnknown to the Committed, Replayed, Conflict and Unavailable set used by the
/// atomic create store.
/// </summary>
public enum ProjectBasicInfoRepositoryCandidateOutcome
{
    Committed,
    Replayed,
    Conflict,
    OutcomeUnknown,
    Unavailable,
}

/// <summary>
/// None is value 0, the default; the other points run from 1 to 6 in declared order.
/// </summary>
public enum ProjectBasicInfoRepositoryFaultPoint
{
    None,
    BeforeProject,
    AfterProject,
    AfterBasicInfo,
    AfterAcl,
    AfterLedger,
    AfterCommitResponse,
}
