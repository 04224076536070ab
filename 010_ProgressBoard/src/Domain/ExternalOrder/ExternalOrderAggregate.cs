/*
 * Builds an immutable record of an external order tied to one task under a project's major and
 * middle ids. Every order starts in the Active state at entity version 1, and the constructor
 * rejects any missing identity or timing data.
 */
using ProgressBoard.Core.Identity;
using ProgressBoard.Domain.Common;

namespace ProgressBoard.Domain.ExternalOrder;

public sealed class ExternalOrderAggregate
{
    public ExternalOrderAggregate(TenantId tenantId, ResourceId projectId, ResourceId majorId, ResourceId middleId, ResourceId taskId, UserId createdBy, DateTimeOffset createdAtUtc, OperationId operationId)
    {
        TenantId = tenantId;
        ProjectId = projectId;
        MajorId = majorId;
        MiddleId = middleId;
        TaskId = taskId;
        // The order reuses the task's id as its own, so OrderId always equals TaskId.
        OrderId = taskId;
        CreatedBy = createdBy;
        CreatedAtUtc = createdAtUtc;
        OperationId = operationId;
        State = ExternalOrderLifecycleState.Active;
        EntityVersion = new EntityVersion(1);
        // The checks run after assignment, but a failure throws from the constructor, so no partly
        // built order is returned; a default timestamp counts as missing.
        if (tenantId.IsNone || projectId.IsNone || majorId.IsNone || middleId.IsNone || taskId.IsNone || createdBy.IsNone || createdAtUtc == default || !operationId.IsValid) throw new ArgumentException("external-order");
    }
    public TenantId TenantId { get; }
    public ResourceId ProjectId { get; }
    public ResourceId MajorId { get; }
    public ResourceId MiddleId { get; }
    public ResourceId TaskId { get; }
    public ResourceId OrderId { get; }
    public ExternalOrderLifecycleState State { get; }
    public EntityVersion EntityVersion { get; }
    public UserId CreatedBy { get; }
    public DateTimeOffset CreatedAtUtc { get; }
    public OperationId OperationId { get; }
}
