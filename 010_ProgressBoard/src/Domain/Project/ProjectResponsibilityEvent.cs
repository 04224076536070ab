/*
 * Pairs a record of project responsibility events with an aggregate that starts each project with
 * exactly one responsibility entry at version 1. Later reads rely on that single entry.
 */
using ProgressBoard.Core.Identity;
using ProgressBoard.Domain.Common;

namespace ProgressBoard.Domain.Project;
public sealed record ProjectResponsibilityEvent(ResourceId EventId, TenantId TenantId, ResourceId ProjectId, ResourceId HandoffId, string EventType, UserId ActorUserId, DateTimeOffset OccurredAtUtc, EntityVersion Version, string ReasonCode, OperationId OperationId);

public sealed class ProjectResponsibilityAggregate
{
 public ProjectResponsibilityAggregate(TenantId tenantId,ResourceId projectId,UserId creatorUserId,ResourceId responsibilityId)
 {
  // Construction fails before any state is set if any of the four identities is none.
  if(tenantId.IsNone || projectId.IsNone || creatorUserId.IsNone || responsibilityId.IsNone) throw new ArgumentException("identity");
  TenantId=tenantId;
  ProjectId=projectId;
  // The list is a read-only wrapper over a one-element array, so it always holds exactly one
  // entry.
  Responsibilities=Array.AsReadOnly(new[]{new ProjectResponsibility(responsibilityId,tenantId,projectId,creatorUserId,new EntityVersion(1))});
 }

 public TenantId TenantId{get;}
 public ResourceId ProjectId{get;}
 public IReadOnlyList<ProjectResponsibility> Responsibilities{get;}
 /// <summary>
 /// Single throws unless the list has exactly one element, which the constructor guarantees.
 /// </summary>
 public UserId CurrentResponsibleUserId=>Responsibilities.Single().ResponsibleUserId;
}
