/*
 * Adds one schedule entry to a project, and checks whether a schedule may be rolled back, with
 * idempotency keyed by operation id and optimistic concurrency on the project's UpdatedAt text.
 * ExecuteAsync reads a working set from the store, replays an earlier save receipt for the same
 * operation, otherwise applies the schedule through ProjectHierarchyCompatibility and hands a
 * candidate set with a new receipt to SaveAsync. RollbackAsync reads the same working set and
 * returns a rollback receipt tied to the schedule's save receipt fingerprint. Each outcome is a
 * result record carrying a fixed code string rather than an exception.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
namespace ProgressBoard.Application.Hierarchy;
/// <summary>
/// Failure results for rollback; Code is one of the fixed SCHEDULE_* strings set in RollbackAsync.
/// </summary>
public sealed record ProjectScheduleRollbackConflict(string Code):ProjectScheduleRollbackResult;
public sealed record ProjectScheduleRollbackUnavailable(string Code):ProjectScheduleRollbackResult;
public sealed record ProjectScheduleRollbackCancelled(string Code):ProjectScheduleRollbackResult;
public sealed class ProjectScheduleTransactionService
{
 private readonly IProjectScheduleTransactionStore _store; private readonly Func<DateTimeOffset> _clock;
 /// <summary>
 /// A null store throws at once; without a clock the service falls back to UTC now.
 /// </summary>
 public ProjectScheduleTransactionService(IProjectScheduleTransactionStore store,Func<DateTimeOffset>? clock=null){_store=store??throw new ArgumentNullException(nameof(store));_clock=clock??(()=>DateTimeOffset.UtcNow);}
 public async Task<ProjectScheduleTransactionResult> ExecuteAsync(ProjectScheduleTransactionRequest request,CancellationToken cancellationToken)
 {
  if(cancellationToken.IsCancellationRequested)return new ProjectScheduleTransactionCancelled("SCHEDULE_CANCELLED");
  if(!Valid(request))return new ProjectScheduleTransactionInvalid("SCHEDULE_COMMAND_INVALID");
  // The cancellation catch comes first so cancelled reads report Cancelled; any other read
  // exception becomes Unavailable.
  ProjectScheduleTransactionWorkingSet current;try{current=await _store.ReadAsync(request.ProjectId,cancellationToken).ConfigureAwait(false);}catch(OperationCanceledException){return new ProjectScheduleTransactionCancelled("SCHEDULE_CANCELLED");}catch{return new ProjectScheduleTransactionUnavailable("SCHEDULE_STORE_UNAVAILABLE");}
  if(current==null)return new ProjectScheduleTransactionConflict("SCHEDULE_PROJECT_NOT_FOUND");
  // SingleOrDefault throws if two save receipts share one OperationId, and that exception is not
  // caught here.
  var existing=current.SaveReceipts.SingleOrDefault(x=>x.OperationId==request.OperationId);
  // A repeated operation id returns the earlier result only when its request hash matches, so a
  // retry is idempotent but a changed payload under the same id is rejected.
  if(existing!=null)return Matches(existing,request)?new ProjectScheduleTransactionReady(existing.ScheduleId,existing):new ProjectScheduleTransactionConflict("SCHEDULE_OPERATION_REUSED");
  // Null versions compare as empty, but Valid already requires a non-blank expected version, so a
  // project with null UpdatedAt always conflicts.
  if(!string.Equals(current.Project.UpdatedAt??"",request.ExpectedProjectVersion??"",StringComparison.Ordinal))return new ProjectScheduleTransactionConflict("SCHEDULE_VERSION_CONFLICT");
  var before=current.Project.UpdatedAt??"";var command=new ProjectScheduleSaveCommand(request.Scope,request.TaskId,request.Title,request.Start,request.End,request.MemberDisplay,request.MemberUserId,request.Note,request.TimeZoneId,request.OperationId,before,null,null,false,0,"",null);
  // TryAddSchedule changes current.Project in place; a failure reason containing 更新 counts as a
  // version conflict, any other reason as a validation failure.
  if(!ProjectHierarchyCompatibility.TryAddSchedule(current.Project,current.Steps,command,out var scheduleId,out var reason))return reason.Contains("更新",StringComparison.Ordinal)?new ProjectScheduleTransactionConflict("SCHEDULE_VERSION_CONFLICT"):new ProjectScheduleTransactionInvalid("SCHEDULE_VALIDATION_FAILED");
  // A write is provable only if a non-empty schedule id came back and UpdatedAt moved; e.g. before
  // "v1" and after "v1" gives RECEIPT_UNVERIFIABLE.
  var after=current.Project.UpdatedAt??"";if(scheduleId==Guid.Empty||string.Equals(before,after,StringComparison.Ordinal))return new ProjectScheduleTransactionUnavailable("SCHEDULE_RECEIPT_UNVERIFIABLE");
  // The receipt is appended to a copy made with `with`, so the read working set's receipt array is
  // not changed.
  var receipt=SaveReceipt(request,scheduleId,before,after);var candidateSet=current with{SaveReceipts=current.SaveReceipts.Concat(new[]{receipt}).ToArray()};
  // Committed yields the new receipt; Replayed yields the stored receipt only if its operation id
  // and request hash match, else REPLAY_RECEIPT_UNAVAILABLE; Conflict maps to version conflict;
  // any other outcome is STORE_UNAVAILABLE, and a non-cancellation exception is OUTCOME_UNKNOWN.
  try{var result=await _store.SaveAsync(new ProjectScheduleSaveCandidate(candidateSet,receipt),cancellationToken).ConfigureAwait(false);return result.Outcome==ProjectScheduleStoreOutcome.Committed?new ProjectScheduleTransactionReady(scheduleId,receipt):result.Outcome==ProjectScheduleStoreOutcome.Replayed&&result.PersistedSaveReceipt is {} persisted&&persisted.OperationId==request.OperationId&&Matches(persisted,request)?new ProjectScheduleTransactionReady(persisted.ScheduleId,persisted):result.Outcome==ProjectScheduleStoreOutcome.Conflict?new ProjectScheduleTransactionConflict("SCHEDULE_VERSION_CONFLICT"):new ProjectScheduleTransactionUnavailable(result.Outcome==ProjectScheduleStoreOutcome.Replayed?"SCHEDULE_REPLAY_RECEIPT_UNAVAILABLE":"SCHEDULE_STORE_UNAVAILABLE");}catch(OperationCanceledException){return new ProjectScheduleTransactionCancelled("SCHEDULE_CANCELLED");}catch{return new ProjectScheduleTransactionUnavailable("SCHEDULE_OUTCOME_UNKNOWN");}
 }

 public async Task<ProjectScheduleRollbackResult> RollbackAsync(ProjectScheduleRollbackRequest request,CancellationToken cancellationToken)
 {
  if(cancellationToken.IsCancellationRequested)return new ProjectScheduleRollbackCancelled("SCHEDULE_ROLLBACK_CANCELLED");if(!Valid(request))return new ProjectScheduleRollbackInvalid("SCHEDULE_ROLLBACK_COMMAND_INVALID");
  ProjectScheduleTransactionWorkingSet current;try{current=await _store.ReadAsync(request.ProjectId,cancellationToken).ConfigureAwait(false);}catch(OperationCanceledException){return new ProjectScheduleRollbackCancelled("SCHEDULE_ROLLBACK_CANCELLED");}catch{return new ProjectScheduleRollbackUnavailable("SCHEDULE_STORE_UNAVAILABLE");}
  if(current==null)return new ProjectScheduleRollbackConflict("SCHEDULE_PROJECT_NOT_FOUND");
  // A rollback replay must name the same project, schedule and scope (compared with ==) as the
  // stored rollback receipt.
  var existing=current.RollbackReceipts.SingleOrDefault(x=>x.OperationId==request.OperationId);if(existing!=null)return existing.ProjectId==request.ProjectId&&existing.ScheduleId==request.ScheduleId&&existing.Scope==request.Scope?new ProjectScheduleRollbackReady(existing):new ProjectScheduleRollbackConflict("SCHEDULE_ROLLBACK_OPERATION_REUSED");
  if(!string.Equals(current.Project.UpdatedAt??"",request.ExpectedProjectVersion??"",StringComparison.Ordinal))return new ProjectScheduleRollbackConflict("SCHEDULE_VERSION_CONFLICT");
  // The target must exist in the hierarchy, have a save receipt and an identical scope, and must
  // not already carry a rollback receipt.
  var state=ProjectHierarchyCompatibility.Read(current.Project,current.Steps);var schedule=state.Schedules.SingleOrDefault(x=>x.ScheduleId==request.ScheduleId);var saveReceipt=current.SaveReceipts.SingleOrDefault(x=>x.ScheduleId==request.ScheduleId);if(schedule==null||saveReceipt==null||!ScopeMatches(schedule,request.Scope))return new ProjectScheduleRollbackInvalid("SCHEDULE_ROLLBACK_TARGET_INVALID");if(current.RollbackReceipts.Any(x=>x.ScheduleId==request.ScheduleId))return new ProjectScheduleRollbackConflict("SCHEDULE_ALREADY_ROLLED_BACK");
  // Previous and new version are both the current version, and the receipt is returned without a
  // SaveAsync call.
  var before=current.Project.UpdatedAt??"";return new ProjectScheduleRollbackReady(RollbackReceipt(request,saveReceipt.Fingerprint,before,before));}
 /// <summary>
 /// Requires non-empty ids, a scope belonging to the same project, End strictly after Start and a
 /// non-blank expected version.
 /// </summary>
 private static bool Valid(ProjectScheduleTransactionRequest request)=>request!=null&&request.ProjectId!=Guid.Empty&&request.Scope!=null&&request.Scope.ProjectId==request.ProjectId&&request.OperationId!=Guid.Empty&&request.TaskId!=Guid.Empty&&request.End>request.Start&&!string.IsNullOrWhiteSpace(request.ExpectedProjectVersion);
 private static bool Valid(ProjectScheduleRollbackRequest request)=>request!=null&&request.ProjectId!=Guid.Empty&&request.ScheduleId!=Guid.Empty&&request.Scope!=null&&request.Scope.ProjectId==request.ProjectId&&request.OperationId!=Guid.Empty&&!string.IsNullOrWhiteSpace(request.ExpectedProjectVersion);
 private static bool Matches(ProjectScheduleImmutableReceipt receipt,ProjectScheduleTransactionRequest request)=>string.Equals(receipt.RequestHash,RequestHash(request),StringComparison.Ordinal);
 /// <summary>
 /// Scope type is compared by its ToString text against the stored ScopeType string.
 /// </summary>
 private static bool ScopeMatches(ProjectScheduleEntry schedule,ProjectScheduleScope scope)=>string.Equals(schedule.ScopeType,scope.Type.ToString(),StringComparison.Ordinal)&&schedule.ScopeProjectId==scope.ProjectId&&schedule.ScopeMajorId==scope.MajorId&&schedule.ScopeMiddleId==scope.MiddleId&&schedule.ScopeTaskId==scope.TaskId;
 /// <summary>
 /// The fingerprint binds the schema tag, both versions and the request hash, so any change to
 /// these gives a different fingerprint.
 /// </summary>
 private static ProjectScheduleImmutableReceipt SaveReceipt(ProjectScheduleTransactionRequest request,Guid scheduleId,string previousVersion,string newVersion){var requestHash=RequestHash(request);var fingerprint=Hash(new{v="nws/project-schedule-receipt/v1",project=request.ProjectId,schedule=scheduleId,scope=request.Scope,task=request.TaskId,member=request.MemberUserId,operation=request.OperationId,expected=previousVersion,actual=newVersion,request=requestHash});return new ProjectScheduleImmutableReceipt(request.ProjectId,scheduleId,request.Scope,request.TaskId,request.MemberUserId,request.OperationId,previousVersion,newVersion,requestHash,fingerprint);}
 private static ProjectScheduleRollbackReceipt RollbackReceipt(ProjectScheduleRollbackRequest request,string saveReceiptFingerprint,string previousVersion,string newVersion){var fingerprint=Hash(new{v="nws/project-schedule-rollback-receipt/v1",project=request.ProjectId,schedule=request.ScheduleId,scope=request.Scope,operation=request.OperationId,expected=previousVersion,actual=newVersion,saveReceipt=saveReceiptFingerprint});return new ProjectScheduleRollbackReceipt(request.ProjectId,request.ScheduleId,request.Scope,request.OperationId,previousVersion,newVersion,saveReceiptFingerprint,fingerprint);}
 /// <summary>
 /// Anonymous property names are part of the serialized JSON, so renaming one changes every hash
 /// and old receipts stop matching.
 /// </summary>
 private static string RequestHash(ProjectScheduleTransactionRequest request)=>Hash(new{project=request.ProjectId,request.Scope,task=request.TaskId,request.Title,start=request.Start,end=request.End,display=request.MemberDisplay,member=request.MemberUserId,request.Note,time=request.TimeZoneId,operation=request.OperationId,expected=request.ExpectedProjectVersion});
 /// <summary>
 /// Default System.Text.Json serialization, then SHA-256, rendered as 64 uppercase hex characters.
 /// </summary>
 private static string Hash(object value)=>Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(value)));
}
