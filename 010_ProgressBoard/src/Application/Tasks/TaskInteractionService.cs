/*
 * Runs one task-interaction command through a fixed pipeline and maps each failure to a result
 * record carrying a code string. ExecuteAsync checks cancellation and request shape, asks the
 * capability authorizer, reads and verifies an authority receipt for the task and user, validates
 * the transition and text, then hashes the intent and passes everything to the atomic repository.
 * The store receipt is cross-checked against the request before its snapshot is returned as ready;
 * a repository exception or any mismatch is reported as outcome unknown with the operation id.
 */
using ProgressBoard.Application.Common;
using ProgressBoard.Core.Identity;
using ProgressBoard.Core.Session;
using ProgressBoard.Domain.Common;
using System.Security.Cryptography;
using System.Text.Json;
namespace ProgressBoard.Application.Tasks;
public sealed record TaskInteractionInvalid(string Code):TaskInteractionResult;
public sealed record TaskInteractionConflict(string Code):TaskInteractionResult;
public sealed record TaskInteractionUnavailable(string Code):TaskInteractionResult;
public sealed record TaskInteractionOutcomeUnknown(string Code,OperationId OperationId):TaskInteractionResult;
public sealed record TaskInteractionCancelled(string Code):TaskInteractionResult;
public sealed class TaskInteractionService
{
 private readonly ICapabilityAuthorizer auth;private readonly ITaskInteractionAuthoritySource source;private readonly ITaskInteractionAuthorityVerifier verifier;private readonly ITaskInteractionAtomicRepository repository;private readonly IMonotonicTaskClock clock;
 public TaskInteractionService(ICapabilityAuthorizer auth,ITaskInteractionAuthoritySource source,ITaskInteractionAuthorityVerifier verifier,ITaskInteractionAtomicRepository repository,IMonotonicTaskClock clock)
 {this.auth=auth;this.source=source;this.verifier=verifier;this.repository=repository;this.clock=clock??throw new ArgumentNullException(nameof(clock));}
 /// <summary>
 /// Wraps a plain time source in MonotonicTaskClock so both constructors share one path.
 /// </summary>
 public TaskInteractionService(ICapabilityAuthorizer auth,ITaskInteractionAuthoritySource source,ITaskInteractionAuthorityVerifier verifier,ITaskInteractionAtomicRepository repository,Func<DateTimeOffset> sourceClock):this(auth,source,verifier,repository,new MonotonicTaskClock(sourceClock)){}
 public async Task<TaskInteractionResult> ExecuteAsync(TaskInteractionRequest q,CancellationToken ct)
 {
  if(ct.IsCancellationRequested)return new TaskInteractionCancelled("TASK_INTERACTION_CANCELLED");
  if(q is null||!q.Session.IsUsable||!q.ProjectScope.IsComplete||q.Session.Tenant!=q.ProjectScope.Tenant||q.ProjectScope.Project!=q.ProjectScope.Resource||q.TaskId.IsNone||!q.OperationId.IsValid)return new TaskInteractionDenied("TASK_INTERACTION_DENIED");
  // An authorizer exception becomes Unavailable, while an explicit refusal becomes Denied.
  AuthorizationDecision d;try{d=auth.Authorize(q.Session,q.ProjectScope,"Task.Interact");}catch{return new TaskInteractionUnavailable("TASK_INTERACTION_UNAVAILABLE");}if(!d.Allowed)return new TaskInteractionDenied("TASK_INTERACTION_DENIED");
  // Cancellation during the read maps to Cancelled; any other exception maps to Unavailable.
  TaskInteractionAuthorityReceipt? a;try{a=await source.ReadAsync(q.Session.Tenant,q.ProjectScope.Project,q.TaskId,q.Session.User,ct);}catch(OperationCanceledException){return new TaskInteractionCancelled("TASK_INTERACTION_CANCELLED");}catch{return new TaskInteractionUnavailable("TASK_INTERACTION_UNAVAILABLE");}
  // One clock reading feeds both the verifier and the repository. A stored version below the
  // expected one is invalid; at equal versions the transition must fit the receipt, while a stored
  // version already ahead skips that check.
  var now=clock.Next();if(a is null||!verifier.Verify(a,q.Session.Tenant,q.ProjectScope.Project,q.TaskId,q.Session.User,now)||a.InteractionVersion.Value<q.ExpectedVersion.Value||(a.InteractionVersion==q.ExpectedVersion&&!ValidTransition(q,a))||!Safe(q))return new TaskInteractionInvalid("TASK_INTERACTION_INVALID");
  // Property order fixes the JSON layout, so identical request fields and receipt fingerprint
  // always yield the same hex SHA-256 intent.
  string intent=Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new{Schema="nws/task-interaction/v1",Tenant=q.Session.Tenant.ToString(),Project=q.ProjectScope.Project.ToString(),Task=q.TaskId.ToString(),User=q.Session.User.ToString(),Target=q.TargetUserId.ToString(),q.Kind,q.Summary,q.ArtifactReference,ExpectedVersion=q.ExpectedVersion.Value,a.Fingerprint})));
  // Any repository exception, cancellation included, yields OutcomeUnknown because the write may
  // already have happened.
  TaskInteractionStoreReceipt r;try{r=await repository.ExecuteAsync(new(q.Session.Tenant,q.Session.User,q.OperationId,intent),q,a,now,ct);}catch{return new TaskInteractionOutcomeUnknown("TASK_INTERACTION_OUTCOME_UNKNOWN",q.OperationId);}
  if(r.Outcome==TaskInteractionStoreOutcome.Conflict)return new TaskInteractionConflict("TASK_INTERACTION_CONFLICT");if(r.Outcome==TaskInteractionStoreOutcome.Unavailable)return new TaskInteractionUnavailable("TASK_INTERACTION_UNAVAILABLE");
  // A commit must land exactly one version past the expected one, e.g. 4 becomes 5; a replay of a
  // stored operation may have moved further, so it only needs to be at least 5.
  var s=r.Snapshot;var versionOk=r.Outcome==TaskInteractionStoreOutcome.Committed?s.Version.Value==q.ExpectedVersion.Value+1:s.Version.Value>=q.ExpectedVersion.Value+1;
  // The receipt must echo the operation id, intent and scope, and report exactly one interaction
  // row and one event row.
  if(!versionOk||r.OperationId!=q.OperationId||r.IntentFingerprint!=intent||s.TenantId!=q.Session.Tenant||s.ProjectId!=q.ProjectScope.Project||s.TaskId!=q.TaskId||r.InteractionRows!=1||r.EventRows!=1)return new TaskInteractionOutcomeUnknown("TASK_INTERACTION_OUTCOME_UNKNOWN",q.OperationId);
  return new TaskInteractionReady(s);
 }
 /// <summary>
 /// Each kind needs one prior state: Request needs None and must go from the requester to the
 /// assignee; MarkRead needs Requested, Reply needs Read and CompleteWithEvidence needs Replied,
 /// all from the assignee to the requester. Other kinds fail.
 /// </summary>
 private static bool ValidTransition(TaskInteractionRequest q,TaskInteractionAuthorityReceipt a)=>q.Kind switch
 {
  TaskInteractionCommandKind.Request=>a.State==TaskInteractionState.None&&q.Session.User==a.RequesterUserId&&q.TargetUserId==a.AssigneeUserId,
  TaskInteractionCommandKind.MarkRead=>a.State==TaskInteractionState.Requested&&q.Session.User==a.AssigneeUserId&&q.TargetUserId==a.RequesterUserId,
  TaskInteractionCommandKind.Reply=>a.State==TaskInteractionState.Read&&q.Session.User==a.AssigneeUserId&&q.TargetUserId==a.RequesterUserId,
  TaskInteractionCommandKind.CompleteWithEvidence=>a.State==TaskInteractionState.Replied&&q.Session.User==a.AssigneeUserId&&q.TargetUserId==a.RequesterUserId,
  _=>false
 };
 private static bool Safe(TaskInteractionRequest q){
  if(q.Summary.Length>200||q.ArtifactReference.Length>300)return false;
  var all=q.Summary+" "+q.ArtifactReference;if(new[]{"password","token","secret","credential"}.Any(x=>all.Contains(x,StringComparison.OrdinalIgnoreCase)))return false;
  return q.Kind switch{TaskInteractionCommandKind.MarkRead=>q.Summary.Length==0&&q.ArtifactReference.Length==0,
   TaskInteractionCommandKind.CompleteWithEvidence=>q.Summary.Length>0&&q.ArtifactReference.StartsWith("artifact://",StringComparison.Ordinal),_=>q.Summary.Length>0&&q.ArtifactReference.Length==0};}
}
