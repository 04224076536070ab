/*
 * Record keying a membership command by tenant, actor, command code, operation and intent
 * fingerprint; record equality compares all five.
 */
using ProgressBoard.Core.Identity;
using ProgressBoard.Domain.Common;

namespace ProgressBoard.Application.Project;

public sealed record ProjectMembershipCommandKey(
    TenantId TenantId,
    UserId ActorUserId,
    string CommandCode,
    OperationId OperationId,
    string IntentFingerprint);
