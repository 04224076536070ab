using ProgressBoard.Core.Identity;
using ProgressBoard.Core.Session;
using ProgressBoard.Domain.Common;

namespace ProgressBoard.Application.Hierarchy;

/// <summary>
/// 미들 책임자 제안과 확정을 저장 소유권 경계로 전달하는 요청입니다.
/// </summary>
public sealed record MiddleResponsibilityAssignmentRequest(
    ActiveSession Session,
    ResourceKey ProjectScope,
    OperationId OperationId,
    MiddleAssignmentCommand Command,
    ResourceId MiddleId,
    string ReasonCode,
    DateTimeOffset? ProposalExpiresAtUtc,
    MiddleAssignmentMemberReceipt? MemberReceipt,
    MiddleAssignmentReceipt? AssignmentReceipt,
    EntityVersion? ExpectedAssignmentVersion);
