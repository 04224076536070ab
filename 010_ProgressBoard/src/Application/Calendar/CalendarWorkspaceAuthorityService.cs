/*
 * Keeps one calendar proposal workspace per project in an in-memory authority and serves reads and
 * commands against it, doing every state read and change inside an Access callback keyed by the
 * project. Commands pass Precheck (cancellation, capability authorization, valid operation id and
 * expected version), then Write, which replays a result already stored for the same operation id,
 * checks tenant, pending apply and version, runs the change and on success increments Version and
 * stores the result. Apply runs in three steps: it reserves the workspace by setting
 * PendingApplyOperationId, calls the publisher outside the authority, then records the outcome
 * only if the reservation is still its own.
 */
using ProgressBoard.Application.Common;
using ProgressBoard.Core.Session;
using ProgressBoard.Domain.Common;

namespace ProgressBoard.Application.Calendar;

/// <summary>
/// Planner output; GenerateAsync copies all three values into the workspace, and ApplyAsync later
/// passes the fingerprint to the publisher with the selected items.
/// </summary>
public sealed record CalendarProposalPlan(
    IReadOnlyList<CalendarUnknownInput> UnknownInputs,
    IReadOnlyList<CalendarProposalItem> Items,
    string SourceFingerprint);
public sealed class CalendarWorkspaceAuthorityService:ICalendarWorkspaceQuery,ICalendarWorkspaceCommands
{
    private readonly CalendarWorkspaceInMemoryAuthority _authority;private readonly ICapabilityAuthorizer _authorizer;
    private readonly ICalendarProposalPlanner _planner;private readonly ICalendarProposalAtomicPublisher _publisher;
    public CalendarWorkspaceAuthorityService(CalendarWorkspaceInMemoryAuthority authority,
        ICapabilityAuthorizer authorizer,ICalendarProposalPlanner planner,ICalendarProposalAtomicPublisher publisher){
        _authority=authority;_authorizer=authorizer;_planner=planner;_publisher=publisher;}
    public Task<ServiceResult<CalendarWorkspaceSnapshot>> GetAsync(QueryContext context,CancellationToken cancellationToken){
        // Reads only authorize; unlike commands they need no operation id or expected version.
        cancellationToken.ThrowIfCancellationRequested();var denied=Authorize<CalendarWorkspaceSnapshot>(context.Session,context.Screen.Scope,context.RequiredCapabilityCode);if(denied is not null)return Task.FromResult(denied);
        // A tenant mismatch is returned as authority-unavailable here, while commands report it as
        // a validation failure.
        return Task.FromResult(_authority.Access<ServiceResult<CalendarWorkspaceSnapshot>>(context.Screen.Scope.Project,s=>s.Seed.TenantId==context.Session.Tenant?new ServiceSucceeded<CalendarWorkspaceSnapshot>(Snapshot(s),new(s.Version)):new ServiceAuthorityUnavailable<CalendarWorkspaceSnapshot>(new("CAL-TENANT-MISMATCH","対象範囲が一致しません。"))));}
    public async Task<ServiceResult<CalendarWorkspaceSnapshot>> GenerateAsync(GenerateCalendarProposalCommand command,CancellationToken cancellationToken){
        // The planner is awaited outside the authority, so another write may land meanwhile; Write
        // then returns a version conflict rather than overwriting it.
        var pre=Precheck(command.Context,cancellationToken);if(pre is not null)return pre;var planned=await _planner.PlanAsync(command.Context,command.Mode,command.UserConditions,cancellationToken).ConfigureAwait(false);if(planned is not ServiceSucceeded<CalendarProposalPlan> ok)return ConvertFailure<CalendarWorkspaceSnapshot,CalendarProposalPlan>(planned);
        // Each generation gets a fresh ProposalId, so edits, applies or discards that still carry
        // the previous id are rejected.
        return Write(command.Context,s=>{s.ProposalId=new(Guid.NewGuid());s.Mode=command.Mode;s.State=CalendarProposalState.Ready;s.UnknownInputs=ok.Value.UnknownInputs;s.Items=ok.Value.Items;s.SourceFingerprint=ok.Value.SourceFingerprint;return Success(s);});}
    /// <summary>
    /// The item list is copied and the item replaced by ItemId. An end equal to the start is
    /// rejected: start 10:00 and end 10:00 gives CAL-DATE-RANGE.
    /// </summary>
    public Task<ServiceResult<CalendarWorkspaceSnapshot>> EditAsync(EditCalendarProposalCommand command,CancellationToken cancellationToken)=>Mutate(command.Context,cancellationToken,s=>{if(s.ProposalId!=command.ProposalId||s.State!=CalendarProposalState.Ready)return Invalid("CAL-PROPOSAL-STALE","仮配置案を作り直してください。");if(command.Item.ProposedEnd<=command.Item.ProposedStart)return Invalid("CAL-DATE-RANGE","終了は開始より後にしてください。");var items=s.Items.ToList();var index=items.FindIndex(x=>x.ItemId==command.Item.ItemId);if(index<0)return Invalid("CAL-ITEM-NOT-FOUND","対象案を確認できません。");items[index]=command.Item;s.Items=items;return Success(s);});
    /// <summary>
    /// The stored mode is reused, or UserSpecified when none is set; this read is a separate Access
    /// from the later write.
    /// </summary>
    public Task<ServiceResult<CalendarWorkspaceSnapshot>> RegenerateAsync(RegenerateCalendarProposalCommand command,CancellationToken cancellationToken)=>GenerateAsync(new GenerateCalendarProposalCommand(command.Context,_authority.Access(command.Context.Screen.Scope.Project,s=>s.Mode??CalendarProposalMode.UserSpecified),command.UserConditions),cancellationToken);
    public async Task<ServiceResult<CalendarWorkspaceSnapshot>> ApplyAsync(ApplyCalendarProposalCommand command,CancellationToken cancellationToken){
        var pre=Precheck(command.Context,cancellationToken);if(pre is not null)return pre;
        // A repeated operation id returns its stored result before anything is reserved. Only
        // successful applies are stored, so a failed apply reruns when retried.
        var replay=_authority.Access<ServiceResult<CalendarWorkspaceSnapshot>?>(command.Context.Screen.Scope.Project,s=>s.Results.TryGetValue(command.Context.OperationId.Value,out var old)?(ServiceResult<CalendarWorkspaceSnapshot>)old:s.Seed.TenantId!=command.Context.Session.Tenant?Invalid("CAL-SCOPE-MISMATCH","対象範囲が一致しません。"):null);if(replay is not null)return replay;
        // Any blocking condition yields an empty selection, which the next check reports as
        // CAL-SELECTION-REQUIRED. Selected ids missing from the current items are ignored.
        var input=_authority.Access(command.Context.Screen.Scope.Project,s=>s.ApplyOutcomeUnknown||s.PendingApplyOperationId is not null||s.ProposalId!=command.ProposalId||s.State!=CalendarProposalState.Ready?(Items:Array.Empty<CalendarProposalItem>() as IReadOnlyList<CalendarProposalItem>,Fingerprint:string.Empty):(Items:s.Items.Where(x=>command.SelectedItems.Contains(x.ItemId)).ToArray() as IReadOnlyList<CalendarProposalItem>,Fingerprint:s.SourceFingerprint));
        if(input.Items.Count==0)return Invalid("CAL-SELECTION-REQUIRED","採用する案を選択してください。");
        // Reserving increments Version, so any write still carrying the old expected version gets
        // a conflict, and Write also rejects while the pending id is set.
        var reserved=_authority.Access(command.Context.Screen.Scope.Project,s=>
        {if(s.Version!=command.Context.ExpectedVersion.Value||s.PendingApplyOperationId is not null||s.ApplyOutcomeUnknown)return false;
            s.PendingApplyOperationId=command.Context.OperationId.Value;s.Version++;return true;});
        if(!reserved)return Invalid("CAL-APPLY-IN-FLIGHT","採用処理中または結果確認中です。");
        ServiceResult<UnitValue> published;
        // If the publisher throws, the reservation is released only if this operation still owns
        // it, and the exception is rethrown.
        try{published=await _publisher.DryRunAndPublishAsync(command.Context,command.ProposalId,input.Items,input.Fingerprint,cancellationToken).ConfigureAwait(false);}
        catch{_authority.Access(command.Context.Screen.Scope.Project,s=>{if(s.PendingApplyOperationId==command.Context.OperationId.Value){s.PendingApplyOperationId=null;s.Version++;}return true;});throw;}
        // Fence: if the pending id no longer matches, the outcome is not recorded and a conflict
        // with the current version is returned.
        return _authority.Access(command.Context.Screen.Scope.Project,s=>
        {if(s.PendingApplyOperationId!=command.Context.OperationId.Value)return new ServiceConflict<CalendarWorkspaceSnapshot>(new("CAL-FENCE","採用処理の所有権が変わりました。"),new(s.Version));
        // The result is stored under the operation id so a retry replays this success.
        if(published is ServiceSucceeded<UnitValue>){s.PendingApplyOperationId=null;s.ApplyReceipt=command.Context.OperationId.Value;s.State=CalendarProposalState.Applied;s.Version++;var ok=Success(s);s.Results[command.Context.OperationId.Value]=ok;return ok;}
        // Authority-unavailable means the publish result is unknown; the flag blocks later applies
        // at both the selection and the reservation step.
        if(published is ServiceAuthorityUnavailable<UnitValue>){s.PendingApplyOperationId=null;s.ApplyOutcomeUnknown=true;s.State=CalendarProposalState.Failed;s.Version++;return Invalid("CAL-OUTCOME-UNKNOWN","反映結果を確認するまで再実行できません。");}
        // Other failures release the reservation and pass the publisher's failure kind through.
        s.PendingApplyOperationId=null;s.Version++;return ConvertFailure<CalendarWorkspaceSnapshot,UnitValue>(published);});
    }
    /// <summary>
    /// Ready and Failed proposals can be discarded; Applied and Discarded cannot.
    /// </summary>
    public Task<ServiceResult<CalendarWorkspaceSnapshot>> DiscardAsync(DiscardCalendarProposalCommand command,CancellationToken cancellationToken)=>Mutate(command.Context,cancellationToken,s=>{if(s.ProposalId!=command.ProposalId||s.State is CalendarProposalState.Applied or CalendarProposalState.Discarded)return Invalid("CAL-PROPOSAL-TERMINAL","この仮配置案は変更できません。");s.State=CalendarProposalState.Discarded;return Success(s);});
    /// <summary>
    /// Runs synchronously; Write runs only when Precheck returns null.
    /// </summary>
    private Task<ServiceResult<CalendarWorkspaceSnapshot>> Mutate(CommandContext c,CancellationToken token,Func<CalendarWorkspaceState,ServiceResult<CalendarWorkspaceSnapshot>> action)=>Task.FromResult(Precheck(c,token)??Write(c,action));
    /// <summary>
    /// Checks run in order: cancellation, capability, then operation id and expected version
    /// validity.
    /// </summary>
    private ServiceResult<CalendarWorkspaceSnapshot>? Precheck(CommandContext c,CancellationToken token){if(token.IsCancellationRequested)return new ServiceCancelled<CalendarWorkspaceSnapshot>(new("CANCELLED","処理を取り消しました。"));var d=Authorize<CalendarWorkspaceSnapshot>(c.Session,c.Screen.Scope,c.RequiredCapabilityCode);if(d is not null)return d;return c.OperationId.IsValid&&c.ExpectedVersion.IsValid?null:Invalid("CAL-COMMAND-INVALID","操作情報を確認できません。");}
    /// <summary>
    /// Order inside Access: replay, tenant, pending apply, version, then the action. A failed
    /// action neither increments Version nor stores its result, so retrying the same operation id
    /// runs it again.
    /// </summary>
    private ServiceResult<CalendarWorkspaceSnapshot> Write(CommandContext c,Func<CalendarWorkspaceState,ServiceResult<CalendarWorkspaceSnapshot>> action)=>_authority.Access(c.Screen.Scope.Project,s=>{var key=c.OperationId.Value;if(s.Results.TryGetValue(key,out var old))return (ServiceResult<CalendarWorkspaceSnapshot>)old;if(s.Seed.TenantId!=c.Session.Tenant)return Invalid("CAL-SCOPE-MISMATCH","対象範囲が一致しません。");if(s.PendingApplyOperationId is not null)return Invalid("CAL-APPLY-IN-FLIGHT","採用処理中または結果確認中です。");if(s.Version!=c.ExpectedVersion.Value)return new ServiceConflict<CalendarWorkspaceSnapshot>(new("VERSION-CONFLICT","別の変更が先に保存されています。"),new(s.Version));var r=action(s);if(r is ServiceSucceeded<CalendarWorkspaceSnapshot>){s.Version++;r=Success(s);s.Results[key]=r;}return r;});
    /// <summary>
    /// The authorizer's reason becomes the failure code after the AUTH- prefix.
    /// </summary>
    private ServiceResult<T>? Authorize<T>(ActiveSession s,Core.Identity.ResourceKey r,string c){var d=_authorizer.Authorize(s,r,c);return d.Allowed?null:new ServiceAuthorityUnavailable<T>(new($"AUTH-{d.Reason}","この操作は許可されていません。"));}
    /// <summary>
    /// The first flag is true in every state but Applied; the last three are true only in Ready.
    /// </summary>
    private static CalendarWorkspaceSnapshot Snapshot(CalendarWorkspaceState s)=>new(s.ProposalId,s.Mode,s.State,s.UnknownInputs,s.Items,s.State!=CalendarProposalState.Applied,s.State==CalendarProposalState.Ready,s.State==CalendarProposalState.Ready,s.State==CalendarProposalState.Ready);
    private static ServiceSucceeded<CalendarWorkspaceSnapshot> Success(CalendarWorkspaceState s)=>new(Snapshot(s),new(s.Version));
    private static ServiceValidationFailed<CalendarWorkspaceSnapshot> Invalid(string c,string m)=>new(new(c,m));
    /// <summary>
    /// Each failure kind is rebuilt with the same payload for the new value type; any other result,
    /// a success included, becomes CAL-UNKNOWN.
    /// </summary>
    private static ServiceResult<TOut> ConvertFailure<TOut,TIn>(ServiceResult<TIn> r)=>r switch{ServiceValidationFailed<TIn> a=>new ServiceValidationFailed<TOut>(a.Failure),ServiceConflict<TIn> a=>new ServiceConflict<TOut>(a.Failure,a.CurrentVersion),ServiceAuthorityUnavailable<TIn> a=>new ServiceAuthorityUnavailable<TOut>(a.Failure),ServiceCancelled<TIn> a=>new ServiceCancelled<TOut>(a.Failure),_=>new ServiceAuthorityUnavailable<TOut>(new("CAL-UNKNOWN","処理結果を確認できません。"))};
}
