using ProgressBoard.Core.Identity;
using ProgressBoard.Domain.Common;
using ProgressBoard.Domain.Hierarchy;

namespace ProgressBoard.Application.Hierarchy;

/// <summary>
/// 미들 담당자 확정 아웃박스 재시도에 사용하는 불변 복구 영수증입니다.
/// </summary>
public sealed record MiddleAssignmentReceipt(
    TenantId TenantId,
    ResourceId ProjectId,
    ResourceId MajorId,
    ResourceId MiddleId,
    ResourceId AssignmentId,
    UserId TargetUserId,
    UserId ProposedBy,
    MiddleResponsibilityAssignmentState State,
    EntityVersion Version,
    DateTimeOffset ProposedAtUtc,
    DateTimeOffset ExpiresAtUtc,
    OperationId ProposalOperationId,
    string ReasonCode,
    string Fingerprint,
    DateTimeOffset ReceiptExpiresAtUtc);
