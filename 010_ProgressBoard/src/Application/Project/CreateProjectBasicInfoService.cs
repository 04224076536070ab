/*
 * Creates a project and its basic info as one idempotent operation, keyed by tenant, user, command
 * name and operation id. ExecuteAsync validates the request and builds a probe aggregate with
 * random ids, so domain errors surface before anything is reserved. It then reserves ids under a
 * SHA-256 intent fingerprint of the request and rebuilds the aggregate with the reserved ids and
 * timestamp. It writes the aggregate through the atomic repository and checks the store receipt
 * with Result. Only a Ready result is recorded back through CompleteAsync, and a replay goes
 * through the same Result check against its stored receipt.
 */
using System; using System.Linq; using System.Text.Json; using System.Text.Unicode; using System.Security.Cryptography; using System.Threading; using System.Threading.Tasks;
using ProgressBoard.Core.Session; using ProgressBoard.Core.Identity; using ProgressBoard.Domain.Project; using ProgressBoard.Domain.Common;
namespace ProgressBoard.Application.Project;
/// <summary>
/// Returned when a write may or may not have happened: the repository threw, a store receipt failed
/// the Result check, a replay has no completion receipt, or CompleteAsync threw.
/// </summary>
public sealed record CreateProjectBasicInfoOutcomeUnknown(string Code,string SafeMessage,OperationId OperationId):CreateProjectBasicInfoResult;
/// <summary>
/// Produced only for a token already cancelled on entry, or a cancellation thrown during
/// reservation; a cancellation inside CreateAsync or CompleteAsync falls into the catch-all and
/// yields outcome unknown.
/// </summary>
public sealed record CreateProjectBasicInfoCancelled(string Code,string SafeMessage):CreateProjectBasicInfoResult;
/// <summary>
/// The clock is read once per call and feeds receipt verification and the probe aggregate. The
/// persisted aggregate instead takes the reservation's CreatedAtUtc, so a replay rebuilds it from
/// stored values rather than the current time.
/// </summary>
public sealed class CreateProjectBasicInfoService{const string Command="Project.CreateWithBasicInfo";readonly ICapabilityAuthorizer auth;readonly IProjectCreationReceiptVerifier verifier;readonly IProjectBasicInfoReservationStore reservations;readonly IProjectBasicInfoAtomicRepository repo;readonly Func<DateTimeOffset> clock;public CreateProjectBasicInfoService(ICapabilityAuthorizer auth,IProjectCreationReceiptVerifier verifier,IProjectBasicInfoReservationStore reservations,IProjectBasicInfoAtomicRepository repo,Func<DateTimeOffset>? clock=null){this.auth=auth;this.verifier=verifier;this.reservations=reservations;this.repo=repo;this.clock=clock??(()=>DateTimeOffset.UtcNow);}
/// <summary>
/// Checks run in a fixed order: session and scope, then authorization, then receipts, dates and
/// the project's own data, then reservation. Nothing is reserved for a request that would be denied or invalid. A replay
/// with a different intent fingerprint, or with no reserved ids, is treated as a conflict rather
/// than a success.
/// </summary>
public async Task<CreateProjectBasicInfoResult>ExecuteAsync(CreateProjectBasicInfoRequest q,CancellationToken ct){if(ct.IsCancellationRequested)return Cancelled();if(q is null||q.Session is null||!q.Session.IsUsable||!q.CreationScope.IsComplete||q.Session.Tenant!=q.CreationScope.Tenant||!q.OperationId.IsValid)return Denied();AuthorizationDecision d;try{d=auth.Authorize(q.Session,q.CreationScope,"Project.Create");}catch{return Unavailable();}if(!d.Allowed)return Denied();var now=clock();if(q.MasterReceipt is null||q.CustomerReceipt is null||!verifier.Verify(q.MasterReceipt,q.Session.Tenant,now)||!verifier.Verify(q.CustomerReceipt,q.Session.Tenant,now))return InvalidReceipt();if(q.PlannedEndDate<q.PlannedStartDate)return InvalidDate();try{_=new ProjectBasicInfoAggregate(q.Session.Tenant,new ResourceId(Guid.NewGuid()),new ResourceId(Guid.NewGuid()),q.Session.User,q.ProjectName,q.CustomerReceipt.CustomerAuthorityId,q.MasterReceipt.MasterItemId,q.MasterReceipt.MasterVersion,q.PlannedStartDate,q.PlannedEndDate,now);}catch{return Invalid();}var intent=Intent(q);var key=new ProjectBasicInfoReservationKey(q.Session.Tenant,q.Session.User,Command,q.OperationId,intent);ProjectBasicInfoReservation hold;try{hold=await reservations.ReserveAsync(key,ct);}catch(OperationCanceledException)when(ct.IsCancellationRequested){return Cancelled();}catch{return Unavailable();}if(hold.Outcome==ProjectBasicInfoReservationOutcome.Conflict||hold.IntentFingerprint!=intent||hold.ProjectId.IsNone||hold.BasicInfoId.IsNone)return Conflict();ProjectBasicInfoAggregate aggregate;try{aggregate=new ProjectBasicInfoAggregate(q.Session.Tenant,hold.ProjectId,hold.BasicInfoId,q.Session.User,q.ProjectName,q.CustomerReceipt.CustomerAuthorityId,q.MasterReceipt.MasterItemId,q.MasterReceipt.MasterVersion,q.PlannedStartDate,q.PlannedEndDate,hold.CreatedAtUtc);}catch{return Invalid();}if(hold.Outcome==ProjectBasicInfoReservationOutcome.Replayed)return hold.CompletionReceipt is null?Unknown(q.OperationId):Result(hold.CompletionReceipt,hold,aggregate.Fingerprint,q.OperationId);ProjectBasicInfoCreateStoreReceipt r;try{r=await repo.CreateAsync(new ProjectBasicInfoCreateKey(q.Session.Tenant,q.Session.User,Command,q.OperationId),aggregate,ct);}catch{return Unknown(q.OperationId);}if(r.Outcome==ProjectBasicInfoCreateStoreOutcome.Conflict)return Conflict();if(r.Outcome==ProjectBasicInfoCreateStoreOutcome.Unavailable)return Unavailable();var result=Result(r,hold,aggregate.Fingerprint,q.OperationId);if(result is not CreateProjectBasicInfoReady)return result;try{await reservations.CompleteAsync(key,r,ct);}catch{return Unknown(q.OperationId);}return result;}
/// <summary>
/// A reported success counts only if both ids match the reservation and both versions are 1. The
/// fingerprint must also be 64 hex characters and equal the locally computed one. Any mismatch is
/// reported as outcome unknown, never as conflict.
/// </summary>
static CreateProjectBasicInfoResult Result(ProjectBasicInfoCreateStoreReceipt r,ProjectBasicInfoReservation h,string expected,OperationId op){if(r.ProjectId!=h.ProjectId||r.BasicInfoId!=h.BasicInfoId||r.ProjectVersion.Value!=1||r.BasicInfoVersion.Value!=1||!Canonical(r.AggregateFingerprint)||r.AggregateFingerprint!=expected)return Unknown(op);return new CreateProjectBasicInfoReady(r.ProjectId,r.BasicInfoId,r.ProjectVersion,r.BasicInfoVersion,r.AggregateFingerprint);}
/// <summary>
/// The anonymous object's declared member order fixes the JSON byte order, and dates use the
/// round-trip "O" format. Receipt versions and fingerprints are included, so reusing an operation
/// id after the master version changes yields a different hash and a conflict on replay.
/// </summary>
static string Intent(CreateProjectBasicInfoRequest q){var p=JsonSerializer.SerializeToUtf8Bytes(new{v="brilevio/project-create-intent/v1",t=q.Session.Tenant.ToString(),u=q.Session.User.ToString(),c=q.CreationScope.Project.ToString(),name=q.ProjectName,start=q.PlannedStartDate.ToString("O"),end=q.PlannedEndDate.ToString("O"),master=q.MasterReceipt.MasterItemId.ToString(),mv=q.MasterReceipt.MasterVersion.Value,mf=q.MasterReceipt.Fingerprint,customer=q.CustomerReceipt.CustomerAuthorityId,cv=q.CustomerReceipt.CustomerVersion.Value,cf=q.CustomerReceipt.Fingerprint});return Convert.ToHexString(SHA256.HashData(p));}
/// <summary>
/// Matches the shape of Convert.ToHexString over a 32-byte SHA-256 digest: exactly 64 characters,
/// digits or uppercase A–F, so a lowercase digest is rejected.
/// </summary>
static bool Canonical(string? h)=>h is{Length:64}&&h.All(c=>char.IsDigit(c)||(c>='A'&&c<='F'));
/// <summary>
/// Denied covers both an unusable or mismatched session, scope or operation id and a refused
/// authorization, so callers see one code for either.
/// </summary>
static CreateProjectBasicInfoDenied Denied()=>new("PROJECT_CREATE_DENIED","Projectを作成できません。");
/// <summary>
/// Used when either receipt is missing or fails verification against the session tenant at the
/// clock time read for this call.
/// </summary>
static CreateProjectBasicInfoInvalid InvalidReceipt()=>new("PROJECT_CREATE_RECEIPT_INVALID","マスターまたは顧客情報が最新ではありません。");
static CreateProjectBasicInfoInvalid InvalidDate()=>new("PROJECT_CREATE_DATE_INVALID","終了日が開始日より前です。日付を確認してください。");
/// <summary>
/// Returned when the aggregate constructor throws, either for the probe or for the rebuild with
/// reserved ids.
/// </summary>
static CreateProjectBasicInfoInvalid Invalid()=>new("PROJECT_CREATE_INVALID","Projectと基本情報を作成できません。");
/// <summary>
/// Covers a reservation conflict, an intent fingerprint mismatch, a reservation with no project or
/// basic-info id, and a store-reported conflict.
/// </summary>
static CreateProjectBasicInfoConflict Conflict()=>new("PROJECT_CREATE_CONFLICT","同じ操作IDの内容が一致しません。");
/// <summary>
/// Covers a throwing authorizer, a reservation failure other than cancellation, and a store receipt
/// with the Unavailable outcome.
/// </summary>
static CreateProjectBasicInfoUnavailable Unavailable()=>new("PROJECT_CREATE_UNAVAILABLE","保存領域を利用できません。");
static CreateProjectBasicInfoOutcomeUnknown Unknown(OperationId op)=>new("PROJECT_CREATE_OUTCOME_UNKNOWN","保存結果を確定できません。",op);
static CreateProjectBasicInfoCancelled Cancelled()=>new("PROJECT_CREATE_CANCELLED","作成を取り消しました。");}
/// <summary>
/// Unlike the reservation key, the create key carries no intent fingerprint, only tenant, user,
/// command and operation id.
/// </summary>
public sealed record ProjectBasicInfoRepositoryCreateCommand(ProjectBasicInfoCreateKey Key,ProjectBasicInfoAggregate Aggregate);
public sealed record ProjectBasicInfoRepositoryCreateReceipt(ProjectBasicInfoRepositoryCandidateOutcome Outcome,ResourceId ProjectId,ResourceId BasicInfoId,string AggregateFingerprint,long PhysicalCommitSequence);
