/*
 * Builds a task's current assignment record from its creation projection and its handoff history.
 * ReadAsync reads both, returns null only when there is no creation record, and otherwise checks
 * that every record matches the requested tenant, project and task, names real users and has a
 * positive version. A failed check yields a record flagged invalid; a valid record names the
 * current assignee and version.
 */
using ProgressBoard.Domain.Common; namespace ProgressBoard.Application.Tasks;
using System.Collections.Generic; using System.Linq; using System.Threading; using System.Threading.Tasks;
public sealed record TaskCreationAssignmentProjection(ProgressBoard.Core.Identity.TenantId TenantId,
ProgressBoard.Core.Identity.ResourceId ProjectId, ProgressBoard.Core.Identity.ResourceId TaskId,
ProgressBoard.Core.Identity.UserId RequesterUserId, ProgressBoard.Core.Identity.UserId InitialAssigneeUserId,
EntityVersion AssignmentVersion, bool IsCurrent);
public sealed record TaskAssignmentHandoffProjection(ProgressBoard.Core.Identity.TenantId TenantId,
ProgressBoard.Core.Identity.ResourceId ProjectId, ProgressBoard.Core.Identity.ResourceId TaskId,
ProgressBoard.Core.Identity.UserId PreviousAssigneeUserId, ProgressBoard.Core.Identity.UserId CurrentAssigneeUserId,
EntityVersion AssignmentVersion, TaskAssignmentHandoffProjectionState State, bool IsCurrent);
public sealed class TaskAssignmentTypedGraphReaderAdapter : ITaskInteractionTypedGraphReader {
 private ITaskCreationAssignmentProjectionReader creation; private ITaskAssignmentHandoffProjectionReader handoffs;
 public TaskAssignmentTypedGraphReaderAdapter(ITaskCreationAssignmentProjectionReader creation, ITaskAssignmentHandoffProjectionReader handoffs){this.creation=creation;this.handoffs=handoffs;}
 public async Task<TaskInteractionTypedGraphRecord?> ReadAsync(ProgressBoard.Core.Identity.TenantId tenant, ProgressBoard.Core.Identity.ResourceId project, ProgressBoard.Core.Identity.ResourceId task, CancellationToken ct){
  // Any read failure, including cancellation, propagates to the caller; only a missing creation
  // record yields null, so callers can tell "absent" from "unreadable".
  TaskCreationAssignmentProjection? created=await creation.ReadAsync(tenant,project,task,ct);IReadOnlyList<TaskAssignmentHandoffProjection>? all=await handoffs.ReadAsync(tenant,project,task,ct);
  if(created==null)return null;
  // The creation record must be current, name both users and have a version of at least 1.
  if(!Exact(created.TenantId,created.ProjectId,created.TaskId,tenant,project,task)||!created.IsCurrent||created.RequesterUserId.IsNone||created.InitialAssigneeUserId.IsNone||created.AssignmentVersion.Value<1)return Invalid(created,task);
  // A null handoff list counts as invalid, not empty, and one malformed handoff invalidates the
  // record even if it is not accepted or not current.
  if(all==null||all.Any(x=>!Exact(x.TenantId,x.ProjectId,x.TaskId,tenant,project,task)||x.PreviousAssigneeUserId.IsNone||x.CurrentAssigneeUserId.IsNone||x.AssignmentVersion.Value<1))return Invalid(created,task);
  // Only accepted, current handoffs can change the assignee.
  var current=all.Where(x=>x.State==TaskAssignmentHandoffProjectionState.Accepted&&x.IsCurrent).ToArray();
  // With no such handoff, the initial assignee and creation version stand.
  if(current.Length==0)return new TaskInteractionTypedGraphRecord(tenant,project,task,created.RequesterUserId,created.InitialAssigneeUserId,created.AssignmentVersion,TaskInteractionState.None,true);
  // Two or more current accepted handoffs are ambiguous.
  if(current.Length!=1)return Invalid(created,task);var h=current[0];
  // The handoff must start from the initial assignee, move to a different user and raise the
  // version: with creation version 3, a handoff at version 3 is rejected and one at 4 is accepted.
  if(h.PreviousAssigneeUserId!=created.InitialAssigneeUserId||h.CurrentAssigneeUserId==h.PreviousAssigneeUserId||h.AssignmentVersion.Value<=created.AssignmentVersion.Value)return Invalid(created,task);
  return new TaskInteractionTypedGraphRecord(tenant,project,task,created.RequesterUserId,h.CurrentAssigneeUserId,h.AssignmentVersion,TaskInteractionState.None,true);
 }
 static bool Exact(ProgressBoard.Core.Identity.TenantId t,ProgressBoard.Core.Identity.ResourceId p,ProgressBoard.Core.Identity.ResourceId id,ProgressBoard.Core.Identity.TenantId tenant,ProgressBoard.Core.Identity.ResourceId project,ProgressBoard.Core.Identity.ResourceId task)=>t==tenant&&p==project&&id==task;
 /// <summary>
 /// Keeps the creation record's own tenant and project, which may differ from those requested, but
 /// the requested task id.
 /// </summary>
 static TaskInteractionTypedGraphRecord Invalid(TaskCreationAssignmentProjection x,ProgressBoard.Core.Identity.ResourceId task)=>new(x.TenantId,x.ProjectId,task,x.RequesterUserId,x.InitialAssigneeUserId,x.AssignmentVersion,TaskInteractionState.None,false);
}
