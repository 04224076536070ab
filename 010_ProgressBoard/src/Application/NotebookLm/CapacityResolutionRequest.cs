/*
 * Carries the inputs for resolving a capacity case on a notebook link and checks that the
 * prior-case lineage fields are consistent.
 */
using ProgressBoard.Core.Identity;
using ProgressBoard.Domain.Common;

namespace ProgressBoard.Application.NotebookLm;

public sealed record CapacityResolutionRequest(
    TenantId TenantId,
    ResourceId ProjectId,
    Guid NotebookLinkId,
    UserId ActorUserId,
    EntityVersion ExpectedCaseVersion,
    OperationId OperationId,
    Guid? PreviousCaseId,
    Guid? SupersedesCaseId,
    EntityVersion? ExpectedPreviousCaseVersion)
{
    /// <summary>
    /// True only when all three lineage fields are null, or the previous and superseded ids match
    /// and a valid expected version is given; a previous id with a null supersedes id fails.
    /// </summary>
    public bool HasValidLineageShape =>
        (PreviousCaseId is null && SupersedesCaseId is null && ExpectedPreviousCaseVersion is null) ||
        (PreviousCaseId is not null && PreviousCaseId == SupersedesCaseId && ExpectedPreviousCaseVersion is { } version && version.IsValid);
}
