/*
 * Immutable event record for one action on a project file's edit lease, with its actor, time,
 * operation and entity version.
 */
using ProgressBoard.Core.Identity;
using ProgressBoard.Domain.Common;

namespace ProgressBoard.Domain.File;

public sealed record ProjectFileEditLeaseEvent(
    ResourceId EventId,
    TenantId TenantId,
    ResourceId ProjectId,
    ResourceId FileId,
    ResourceId LeaseId,
    string EventType,
    UserId ActorUserId,
    DateTimeOffset AtUtc,
    OperationId OperationId,
    EntityVersion Version);
