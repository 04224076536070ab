/*
 * Creates an external-order task and its order record under a middle item in one idempotent step,
 * keyed by the caller's operation id. ExecuteAsync runs a fixed sequence: request shape checks,
 * then the capability check, then reading and verifying the middle item's authority receipt and
 * the assignees. It then hashes the request into an intent fingerprint, reserves a task id, builds
 * both aggregates and stores them together with the middle item in one repository call. Every
 * failure maps to a typed result with a fixed code, and a store receipt counts as success only
 * when Exact matches it field by field.
 */
using System.Security.Cryptography;
using System.Text.Json;
using ProgressBoard.Application.Tasks;
using ProgressBoard.Core.Identity;
using ProgressBoard.Core.Session;
using ProgressBoard.Domain.Common;
using ProgressBoard.Domain.ExternalOrder;
using ProgressBoard.Domain.Tasks;

namespace ProgressBoard.Application.ExternalOrder;

public sealed class CreateExternalOrderTaskService
{
    private readonly ICapabilityAuthorizer auth; private readonly IMiddleTaskAuthoritySource source; private readonly ITaskCreationAuthorityVerifier verifier; private readonly ITaskIdReservationStore ids; private readonly IExternalOrderTaskAtomicRepository repo; private readonly Func<DateTimeOffset> clock;
    /// <summary>
    /// When no clock is given, UTC now is used; tests can pass a fixed clock so the verifier checks
    /// are repeatable.
    /// </summary>
    public CreateExternalOrderTaskService(ICapabilityAuthorizer auth,IMiddleTaskAuthoritySource source,ITaskCreationAuthorityVerifier verifier,ITaskIdReservationStore ids,IExternalOrderTaskAtomicRepository repo,Func<DateTimeOffset>? clock=null){this.auth=auth;this.source=source;this.verifier=verifier;this.ids=ids;this.repo=repo;this.clock=clock??(()=>DateTimeOffset.UtcNow);}
    public async Task<CreateExternalOrderTaskResult> ExecuteAsync(CreateExternalOrderTaskRequest q, CancellationToken ct)
    {
        if(ct.IsCancellationRequested)return Cancelled();
        // These checks need no calls. The project scope must name the project itself (Project
        // equals Resource), and any failure here returns Denied rather than Invalid.
        if(q is null||q.Session is null||!q.Session.IsUsable||!q.ProjectScope.IsComplete||q.Session.Tenant!=q.ProjectScope.Tenant||q.ProjectScope.Project!=q.ProjectScope.Resource||q.MiddleId.IsNone||!q.OperationId.IsValid)return Denied();
        // An exception from the authorizer becomes Unavailable, while a refusal becomes Denied.
        AuthorizationDecision d; try{d=auth.Authorize(q.Session,q.ProjectScope,"ExternalOrder.Create");}catch{return Unavailable();}
        if(!d.Allowed)return Denied();
        // Cancellation during the read becomes Cancelled, and any other failure becomes
        // Unavailable.
        MiddleTaskAuthorityReceipt m; try{m=await source.ReadAsync(q.Session.Tenant,q.ProjectScope.Project,q.MiddleId,ct);}catch(OperationCanceledException){return Cancelled();}catch{return Unavailable();}
        // The time is read once, so every Verify call in the check below uses the same instant.
        if(ct.IsCancellationRequested)return Cancelled(); var now=clock();
        // Any exception thrown while checking is reported as invalid, not unavailable. The middle
        // item must have exactly one accepted responsible, who is the session user. Co-assignees
        // must not repeat or include the primary assignee.
        try{if(m is null||!verifier.Verify(m,q.Session.Tenant,q.ProjectScope.Project,q.MiddleId,now)||!m.IsActive||!m.CanCreate||m.AcceptedResponsibleCount!=1||m.AcceptedResponsibleUserId!=q.Session.User||m.ResponsibilityVersion.Value<1||string.IsNullOrWhiteSpace(m.ResponsibilityFingerprint)||q.PrimaryAssignee is null||q.CoAssignees is null||!verifier.Verify(q.PrimaryAssignee,q.Session.Tenant,q.ProjectScope.Project,q.PrimaryAssignee.UserId,now)||!q.PrimaryAssignee.IsActive||q.CoAssignees.Any(x=>x is null||!verifier.Verify(x,q.Session.Tenant,q.ProjectScope.Project,x.UserId,now)||!x.IsActive)||q.CoAssignees.Any(x=>x.UserId==q.PrimaryAssignee.UserId)||q.CoAssignees.Select(x=>x.UserId).Distinct().Count()!=q.CoAssignees.Count)return Invalid();}catch{return Invalid();}
        // Intent is computed only after the check above, because it reads PrimaryAssignee and
        // CoAssignees, which that check ensured are not null.
        var intent=Intent(q,m);
        var key=new TaskIdReservationKey(q.Session.Tenant,q.Session.User,"ExternalOrderTask.Create",q.OperationId,intent);
        // The middle item must still be at the version the caller saw, unless a create already
        // stored under this operation id is what moved it on; that create is replayed from its receipt.
        if(m.MiddleVersion!=q.ExpectedMiddleVersion){CreateExternalOrderStoreReceipt? done;try{done=await repo.FindAsync(key,m with{MiddleVersion=q.ExpectedMiddleVersion},ct);}catch{return Unavailable();}return done is null?Invalid():done.Outcome==CreateExternalOrderStoreOutcome.Conflict?Conflict():Exact(done,q,m with{MiddleVersion=q.ExpectedMiddleVersion},done.TaskId,intent)?new CreateExternalOrderTaskReady(done.TaskId,done.OrderId,done.TaskVersion,done.OrderVersion):Unknown(q.OperationId);}
        TaskIdReservation r; try{r=await ids.ReserveAsync(key,ct);}catch{return Unavailable();}
        // A reservation whose stored fingerprint differs from this intent means the operation id
        // was already used for a different request.
        if(r.Outcome==TaskIdReservationOutcome.Conflict||r.TaskId.IsNone||r.IntentFingerprint!=intent)return Conflict();
        TaskAggregate task; ExternalOrderAggregate order;
        // An exception from either constructor becomes Invalid. The order reuses the reserved task
        // id as its own id, and both aggregates take their creation time from the reservation, not
        // from the clock.
        try{task=new(q.Session.Tenant,q.ProjectScope.Project,m.MajorId,q.MiddleId,r.TaskId,q.Title,q.Content,TaskKind.ExternalOrder,q.PrimaryAssignee.UserId,q.CoAssignees.Select(x=>x.UserId),q.DueAtUtc,q.Session.User,r.CreatedAtUtc,q.OperationId);order=new(q.Session.Tenant,q.ProjectScope.Project,m.MajorId,q.MiddleId,r.TaskId,q.Session.User,r.CreatedAtUtc,q.OperationId);}catch{return Invalid();}
        // An exception here becomes Unknown rather than Unavailable, because the write may already
        // have committed. The result carries the operation id for a retry.
        CreateExternalOrderStoreReceipt s; try{s=await repo.CreateAsync(key,task,order,m,ct);}catch{return Unknown(q.OperationId);}
        if(s.Outcome==CreateExternalOrderStoreOutcome.Conflict)return Conflict();if(s.Outcome==CreateExternalOrderStoreOutcome.Unavailable)return Unavailable();
        // A receipt that reports success but fails Exact becomes Unknown, not Ready.
        return Exact(s,q,m,task.TaskId,intent)?new CreateExternalOrderTaskReady(s.TaskId,s.OrderId,s.TaskVersion,s.OrderVersion):Unknown(q.OperationId);
    }
    /// <summary>
    /// Exact expects one row and one event each for the task and the order, and one middle update
    /// that raises the version by exactly one. Assignment rows must equal one plus the co-assignee
    /// count, so two co-assignees give 3. Supplier, notification, outbox, mail, user and ACL rows
    /// must all be zero.
    /// </summary>
    private static bool Exact(CreateExternalOrderStoreReceipt r,CreateExternalOrderTaskRequest q,MiddleTaskAuthorityReceipt m,ResourceId task,string i)=>r.Outcome is CreateExternalOrderStoreOutcome.Committed or CreateExternalOrderStoreOutcome.Replayed&&r.TenantId==q.Session.Tenant&&r.ProjectId==q.ProjectScope.Project&&r.MajorId==m.MajorId&&r.MiddleId==q.MiddleId&&r.TaskId==task&&r.OrderId==task&&r.TaskKind==TaskKind.ExternalOrder&&r.WorkState==TaskWorkState.NotStarted&&r.ClosureState==TaskClosureState.Ongoing&&r.OrderState==ExternalOrderLifecycleState.Active&&r.NotificationState==ExternalNotificationState.NotCreated&&r.PreviousMiddleVersion==m.MiddleVersion&&r.NewMiddleVersion.Value==m.MiddleVersion.Value+1&&r.TaskVersion.Value==1&&r.OrderVersion.Value==1&&r.OperationId==q.OperationId&&r.IntentFingerprint==i&&r.TaskRows==1&&r.ExternalOrderRows==1&&r.AssignmentRows==1+q.CoAssignees.Count&&r.TaskEvents==1&&r.ExternalOrderEvents==1&&r.MiddleUpdateRows==1&&r.SupplierRows==0&&r.NotificationRows==0&&r.OutboxRows==0&&r.MailRows==0&&r.UserRows==0&&r.AclRows==0;
    /// <summary>
    /// Co-assignees are sorted before hashing so the same set in any order gives the same
    /// fingerprint. Any change in content, assignees, due time or the middle item's responsibility
    /// gives a different fingerprint, and so a conflict on retry. The middle item's own fingerprint
    /// is left out, because the create itself changes it before a retry reads it again.
    /// </summary>
    private static string Intent(CreateExternalOrderTaskRequest q,MiddleTaskAuthorityReceipt m)=>Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new{Schema="brilevio/external-order-task-create/v1",Tenant=q.Session.Tenant.ToString(),Project=q.ProjectScope.Project.ToString(),Middle=q.MiddleId.ToString(),User=q.Session.User.ToString(),Operation=q.OperationId.ToString(),q.Title,q.Content,q.PrimaryAssignee,CoAssignees=q.CoAssignees.OrderBy(x=>x.UserId.ToString()).ToArray(),q.DueAtUtc,ExpectedMiddleVersion=q.ExpectedMiddleVersion.Value,ResponsibilityVersion=m.ResponsibilityVersion.Value,m.ResponsibilityFingerprint})));
    /// <summary>
    /// Each result carries a fixed code string; Unknown also carries the operation id.
    /// </summary>
    private static CreateExternalOrderTaskDenied Denied()=>new("EXTERNAL_ORDER_DENIED");private static CreateExternalOrderTaskInvalid Invalid()=>new("EXTERNAL_ORDER_INVALID");private static CreateExternalOrderTaskConflict Conflict()=>new("EXTERNAL_ORDER_CONFLICT");private static CreateExternalOrderTaskUnavailable Unavailable()=>new("EXTERNAL_ORDER_UNAVAILABLE");private static CreateExternalOrderTaskOutcomeUnknown Unknown(OperationId o)=>new("EXTERNAL_ORDER_OUTCOME_UNKNOWN",o);private static CreateExternalOrderTaskCancelled Cancelled()=>new("EXTERNAL_ORDER_CANCELLED");
}
