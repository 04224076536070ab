/*
 * Adds major, middle and small entries to a ProjectData ledger. The original is left as it is:
 * changes go on a JSON copy, which is handed to a caller-supplied persist callback. Major and
 * middle creation first run CreateMajorService or CreateMiddleService. Each call builds that
 * service from nested in-memory collaborators via MajorRuntime or MiddleRuntime. Only a Ready
 * result lets the copy be edited. Small tasks skip the service and check permission, authority and
 * the limit policy inline. The three constructor functions are invoked on each call, so their
 * answers can differ between calls.
 */
using System.Security.Cryptography; using System.Text; using System.Text.Json; using ProgressBoard.Core.Identity; using ProgressBoard.Core.Session; using ProgressBoard.Domain.Common; using ProgressBoard.Domain.Hierarchy; using ProgressBoard.Domain.Master;
namespace ProgressBoard.Application.Hierarchy;
public sealed class HierarchyNavigationMutationAdapter
{
    /// <summary>
    /// mutationAllowed feeds Auth and the small-task check. When available is false, the authority
    /// sources throw IOException. current picks version 1 (true) or 2 (false) for the authority
    /// receipts.
    /// </summary>
    private readonly Func<bool> available; private readonly Func<bool> current; private Func<bool> mutationAllowed; private IHierarchyNavigationCallObserver? callObserver;
    /// <summary>
    /// Omitted authority functions default to lambdas returning true, so only canMutate can refuse
    /// by default. The observer is optional.
    /// </summary>
    public HierarchyNavigationMutationAdapter(
        Func<bool> canMutate, Func<bool>? authorityAvailable = null,
        IHierarchyNavigationCallObserver? observer = null,
        Func<bool>? authorityCurrent = null) { mutationAllowed = canMutate; callObserver = observer; available = authorityAvailable ?? (() => true); current = authorityCurrent ?? (() => true); }
    public async Task<HierarchyNavigationMutationResult> CreateMajorAsync(
        ProjectData original, ProgressStepSettings steps, string name,
        Func<ProjectData, Task<bool>> persist, CancellationToken cancellationToken = default,
        Action<ProjectMajorEntry>? configure = null)
    {
        var enrich = configure;
        // The current major count becomes the authority count handed to MajorSource. For example,
        // 3 existing majors give an ActiveMajorCount of 3.
        var before = ProjectHierarchyCompatibility.Read(original, steps);
        var setup = MajorRuntime(original, before.Majors.Count, name);
        // The observer is told before the service runs, so it is notified even when creation then
        // fails.
        callObserver?.MajorCalled();
        CreateMajorResult result;
        // Any exception, including OperationCanceledException and the IOException from
        // MajorSource, becomes a failure result rather than propagating.
        try { result = await setup.Service.ExecuteAsync(setup.Request, cancellationToken); }
        catch (Exception) { return new(false, null, "現在保存できません。元の台帳は変更していません。"); }
        if (result is not CreateMajorReady ready) return Failure(result);
        var next = Clone(original);
        // The compatibility layer may still reject the name and supplies its own message, even
        // after the service said Ready.
        if (!ProjectHierarchyCompatibility.TryAddMajor(next,steps,name,out var message)) return new(false,null,message);
        var state = ProjectHierarchyCompatibility.Read(next,steps);
        // The new entry is found by the DisplayOrder the service reported. Single requires exactly
        // one entry with that order.
        var created = state.Majors.Single(x=>x.DisplayOrder == ready.DisplayOrder);
        // The service's id overwrites the id TryAddMajor gave the entry. configure runs after that
        // and before Rewrite, so its edits are included in what is persisted.
        created.MajorId = ready.MajorId!.Value; enrich?.Invoke(created); Rewrite(next,state);
        // Only a true from persist yields success with the new id. A false leaves the caller
        // holding the unchanged original.
        return await persist(next)
            ? new(true,ready.MajorId.Value,"")
            : new(false,null,"保存できませんでした。元の台帳は変更していません。");
    }
    public async Task<HierarchyNavigationMutationResult> CreateMiddleAsync(
        ProjectData original, ProgressStepSettings steps, Guid majorId, string name,
        Func<ProjectData, Task<bool>> persist, CancellationToken cancellationToken,
        Action<ProjectMiddleEntry>? enrich = null)
    {
        // A missing major returns a reload message before the observer or the service is involved.
        var parent = ProjectHierarchyCompatibility.Read(original,steps).Majors.SingleOrDefault(x=>x.MajorId == majorId);
        if (parent is null) return new(false,null,"Lタスクを再読込してください。");
        var setup = MiddleRuntime(original,parent,name);
        callObserver?.MiddleCalled();
        CreateMiddleResult result;
        // As for majors, every exception from the service becomes a generic failure.
        try { result = await setup.Service.ExecuteAsync(setup.Request,cancellationToken); } catch (Exception) { return new(false,null,"現在保存できません。元の台帳は変更していません。"); }
        if (result is not CreateMiddleReady ready) return Failure(result);
        var next = Clone(original);
        if(!ProjectHierarchyCompatibility.TryAddMiddle(next,steps,majorId,name,out var message)) return new(false,null,message);
        var state = ProjectHierarchyCompatibility.Read(next,steps);
        // The new middle is found inside its major by the DisplayOrder from the service, then
        // given the service's id before enrich and Rewrite.
        var created = state.Majors.Single(x=>x.MajorId==majorId).Middles.Single(x=>x.DisplayOrder==ready.DisplayOrder);
        created.MiddleId = ready.MiddleId!.Value; enrich?.Invoke(created); Rewrite(next,state);
        return await persist(next)
            ? new(true,ready.MiddleId.Value,"")
            : new(false,null,"保存できませんでした。元の台帳は変更していません。");
    }
    /// <summary>
    /// No service or observer is used here. The checks run in order: permission, then both
    /// authority functions, then cancellation, then parent lookup, then the limit.
    /// </summary>
    public async Task<HierarchyNavigationMutationResult> CreateSmallTaskAsync(
        ProjectData original, ProgressStepSettings steps, Guid majorId, Guid middleId,
        string name, Func<ProjectData, Task<bool>> persist, CancellationToken cancellationToken,
        Action<ProjectSmallTaskEntry>? enrich = null)
    {
        if (!mutationAllowed.Invoke()) return new(false,null,Permission.DeniedFor("タスクを作る・直す"));
        if (!available.Invoke() || !current.Invoke()) return new(false,null,"この操作を行う権限がありません。");
        // Unlike the major and middle paths, cancellation here throws to the caller instead of
        // returning a failure result.
        cancellationToken.ThrowIfCancellationRequested();
        // The null-conditional yields null whether the major or the middle is missing, so both
        // cases give the same reload message.
        var parent = ProjectHierarchyCompatibility.Read(original,steps).Majors
            .SingleOrDefault(x=>x.MajorId==majorId)?.Middles.SingleOrDefault(x=>x.MiddleId==middleId);
        if(parent is null) return new(false,null,"Mタスクを再読込してください。");
        // The limit is evaluated against the parent's current small-task count. The message's
        // maximum is the policy's cap.
        if(!new HierarchyLimitPolicy().Evaluate(
            new HierarchyCountSnapshot(HierarchyResourceKind.Small,parent.SmallTasks.Count,new(1)),
            HierarchyMutationKind.Create,new(1)).IsAllowed)
            return new(false,null,$"Sタスクは1つのMタスクにつき最大{HierarchyLimitPolicy.SmallLimitPerMiddle}件です。");
        var next=Clone(original);
        if(!ProjectHierarchyCompatibility.TryAddSmallTask(next,steps,majorId,middleId,name,out var message))
            return new(false,null,message);
        var state=ProjectHierarchyCompatibility.Read(next,steps);
        // The new task is taken as the last one in its middle, so this depends on TryAddSmallTask
        // appending. Its id is the one that call assigned.
        var created=state.Majors.Single(x=>x.MajorId==majorId).Middles.Single(x=>x.MiddleId==middleId)
            .SmallTasks.Last();
        enrich?.Invoke(created);Rewrite(next,state);
        return await persist(next)
            ? new(true,created.SmallTaskId,"")
            : new(false,null,"保存できませんでした。元の台帳は変更していません。");
    }
    /// <summary>
    /// Each call gets fresh collaborators. The clock lambda returns identity.Now, so every time
    /// check in one call uses the same instant. The master receipt expires five minutes after that
    /// instant, which passes MajorVerifier's ExpiresAtUtc check. Its 64-character fingerprint meets
    /// the length check.
    /// </summary>
    private (CreateMajorService Service, CreateMajorRequest Request) MajorRuntime(ProjectData project, int count, string name)
    {
        var identity = Identity(project);
        var authority = new MajorSource(identity.Tenant, identity.Project, count, available.Invoke(), current.Invoke());
        var service = new CreateMajorService(new Auth(mutationAllowed),authority,new MajorVerifier(),new MajorIds(),new MajorRepo(),new HierarchyLimitPolicy(),()=>identity.Now);
        var receipt=new PublishedMajorMasterReceipt(
            identity.Tenant,new ResourceId(Guid.Parse("10000000-0000-4000-8000-000000000001")),
            new EntityVersion(1),H('B'),true,true,"pm.structure.blue","1",identity.Now.AddMinutes(5));
        // The operation id hashes the kind, project id and name, so repeating the same name in the
        // same project gives the same id.
        var intent=Intent("Major.Create",identity.Project.Value.ToString("D"),name);
        return (service,new(Session(identity),new ResourceKey(identity.Tenant,identity.Project,identity.Project),intent,name,receipt,new(1),new(1)));
    }
    private (CreateMiddleService Service, CreateMiddleRequest Request) MiddleRuntime(ProjectData project, ProjectMajorEntry parent, string name)
    {
        // The parent's current middle count becomes the authority count. The major id is carried
        // into the authority source, intent and request.
        var identity = Identity(project); var major=new ResourceId(parent.MajorId);
        var authority=new MiddleSource(identity.Tenant,identity.Project,major,parent.Middles.Count,available.Invoke(),current.Invoke());
        var service=new CreateMiddleService(new Auth(mutationAllowed),authority,new MiddleVerifier(),new MiddleIds(),new MiddleRepo(),new HierarchyLimitPolicy(),()=>identity.Now);
        var receipt=new PublishedMiddleMasterReceipt(identity.Tenant,new ResourceId(Guid.Parse("20000000-0000-4000-8000-000000000002")),new EntityVersion(1),H('B'),true,true,"pm.structure.green","1",identity.Now.AddMinutes(5));
        var intent=Intent("Middle.Create",identity.Project.Value.ToString("D"),major.Value.ToString("D"),name);
        return(service,new(Session(identity),new ResourceKey(identity.Tenant,identity.Project,identity.Project),intent,name,major,receipt,new(1),new(1)));
    }
    /// <summary>
    /// Tenant and user are fixed GUIDs. An empty ProjectId falls back to a fixed project GUID. Now
    /// is read once per call.
    /// </summary>
    private static (TenantId Tenant, UserId User, ResourceId Project, DateTimeOffset Now) Identity(ProjectData p) => new(new(Guid.Parse("aaaaaaaa-aaaa-4aaa-8aaa-aaaaaaaaaaaa")),new(Guid.Parse("bbbbbbbb-bbbb-4bbb-8bbb-bbbbbbbbbbbb")),new(p.ProjectId==Guid.Empty?Guid.Parse("cccccccc-cccc-4ccc-8ccc-cccccccccccc"):p.ProjectId),DateTimeOffset.UtcNow);
    private static ActiveSession Session((TenantId Tenant, UserId User, ResourceId Project, DateTimeOffset Now) i) => new(i.Tenant,i.User,ExternalUserRef.FromCommonUser(1,i.Now),i.Now,SessionState.Active);
    /// <summary>
    /// A System.Text.Json round trip. Only what that serializer writes and reads back reaches the
    /// copy.
    /// </summary>
    private static ProjectData Clone(ProjectData p) => JsonSerializer.Deserialize<ProjectData>(JsonSerializer.Serialize(p))!;
    /// <summary>
    /// Creates AdditionalData with an ordinal comparer if absent, then replaces the whole hierarchy
    /// state under its key. Edits to entry objects from Read reach the ledger only through this
    /// step.
    /// </summary>
    private static void Rewrite(ProjectData p,ProjectHierarchyState state) { p.AdditionalData ??= new(StringComparer.Ordinal); p.AdditionalData["NWS階層_v1"] = JsonSerializer.SerializeToElement(state); }
    /// <summary>
    /// H repeats one character 64 times. Intent joins its parts with "|", hashes the UTF-8 bytes
    /// with SHA-256 and returns 64 uppercase hex characters. For example, ("Major.Create", id,
    /// name) is hashed as "Major.Create|id|name".
    /// </summary>
    private static string H(char c)=>new(c,64); private static OperationId Intent(params String[] parts)=>new(Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(String.Join("|",parts)))));
    /// <summary>
    /// Limit results show the policy's caps. Conflict and invalid results both ask for a reload, and
    /// any unrecognised result falls back to "cannot save now".
    /// </summary>
    private static HierarchyNavigationMutationResult Failure(object result) => result switch
    {
        CreateMajorDenied or CreateMiddleDenied => new(false,null,Permission.DeniedFor("タスクを作る・直す")),
        CreateMajorLimitExceeded => new(false,null,$"Lタスクは1つのProjectに最大{HierarchyLimitPolicy.MajorLimitPerProject}件です。"),
        CreateMiddleLimitExceeded => new(false,null,$"Mタスクは1つのLタスクにつき最大{HierarchyLimitPolicy.MiddleLimitPerMajor}件です。"),
        CreateMajorConflict or CreateMiddleConflict or CreateMajorInvalid or CreateMiddleInvalid => new(false,null,"台帳が更新されています。再読込してください。"),
        _ => new(false,null,"現在保存できません。元の台帳は変更していません。")
    };
    /// <summary>
    /// Ignores the session, key and capability and asks allow on every call. A false gives a Deny
    /// with NoGrant.
    /// </summary>
    private sealed class Auth(Func<bool> allow) : ICapabilityAuthorizer { public AuthorizationDecision Authorize(ActiveSession s,ResourceKey k,String c) => allow() ? AuthorizationDecision.Allow : AuthorizationDecision.Deny(DenyReason.NoGrant); }
    /// <summary>
    /// Ignores its arguments and returns the tenant, project and count captured at construction.
    /// When ok is false it throws IOException the moment ReadAsync is called. The receipt expires
    /// five minutes after the read.
    /// </summary>
    private sealed class MajorSource(TenantId t,ResourceId p,Int32 n,bool ok,bool isCurrent) : IMajorProjectAuthoritySource { public Task<MajorProjectAuthorityReceipt> ReadAsync(TenantId a,ResourceId _,CancellationToken ct) => ok ? Task.FromResult(new MajorProjectAuthorityReceipt(t,p,new(isCurrent?1:2),n,new(1),H('A'),true,true,DateTimeOffset.UtcNow.AddMinutes(5))) : throw new IOException("authority"); }
    /// <summary>
    /// Authority receipts must match tenant and project, carry a 64-character fingerprint and
    /// expire after n. Master receipts are checked the same way but without a project.
    /// </summary>
    private sealed class MajorVerifier : IMajorCreationAuthorityVerifier { public Boolean Verify(MajorProjectAuthorityReceipt r,TenantId t,ResourceId p,DateTimeOffset n) => r.TenantId==t && r.ProjectId==p && r.Fingerprint.Length==64 && r.ExpiresAtUtc>n; public Boolean Verify(PublishedMajorMasterReceipt r,TenantId t,DateTimeOffset n) => r.TenantId==t && r.Fingerprint.Length==64 && r.ExpiresAtUtc>n; }
    /// <summary>
    /// Every reservation reports Committed with a fresh random Guid and echoes the key's intent
    /// fingerprint.
    /// </summary>
    private sealed class MajorIds : IMajorIdReservationStore { public Task<MajorIdReservation> ReserveAsync(MajorIdReservationKey k,CancellationToken ct)=>Task.FromResult(new MajorIdReservation(MajorIdReservationOutcome.Committed,new(Guid.NewGuid()),DateTimeOffset.UtcNow,k.IntentFingerprint)); }
    /// <summary>
    /// Reports a commit with every version and count advanced by one from the authority receipt.
    /// For example, an ActiveMajorCount of 3 becomes 4. It keeps nothing, so it finds no stored
    /// operation.
    /// </summary>
    private sealed class MajorRepo : IMajorAtomicRepository { public Task<CreateMajorStoreReceipt> CreateAsync(MajorIdReservationKey k,MajorAggregate m,MajorProjectAuthorityReceipt a,CancellationToken ct)=>Task.FromResult(new CreateMajorStoreReceipt(CreateMajorStoreOutcome.Committed,m.TenantId,m.ProjectId,m.MajorId,a.ProjectVersion,new(a.ProjectVersion.Value+1),a.ActiveMajorCount,a.ActiveMajorCount+1,a.HierarchyCountVersion,new(a.HierarchyCountVersion.Value+1),a.ActiveMajorCount+1,new(1),k.OperationId,k.IntentFingerprint,1,1,0,0,0)); public Task<CreateMajorStoreReceipt?> FindAsync(MajorIdReservationKey k,CancellationToken ct)=>Task.FromResult<CreateMajorStoreReceipt?>(null); }
    /// <summary>
    /// Mirrors MajorSource with an added major id. The major id comes from the constructor, not
    /// from the ReadAsync argument.
    /// </summary>
    private sealed class MiddleSource(TenantId t,ResourceId p,ResourceId m,Int32 n,bool ok,bool isCurrent) : IMiddleParentAuthoritySource { public Task<MiddleParentAuthorityReceipt> ReadAsync(TenantId tenant,ResourceId project,ResourceId major,CancellationToken ct)=>ok?Task.FromResult(new MiddleParentAuthorityReceipt(t,p,m,new(isCurrent?1:2),n,new(1),H('A'),true,true,true,DateTimeOffset.UtcNow.AddMinutes(5))):throw new IOException("authority"); }
    /// <summary>
    /// Same checks as MajorVerifier, with the major id added to the authority receipt comparison.
    /// </summary>
    private sealed class MiddleVerifier : IMiddleCreationAuthorityVerifier { public Boolean Verify(MiddleParentAuthorityReceipt r,TenantId t,ResourceId p,ResourceId m,DateTimeOffset n)=>r.TenantId==t&&r.ProjectId==p&&r.MajorId==m&&r.Fingerprint.Length==64&&r.ExpiresAtUtc>n; public Boolean Verify(PublishedMiddleMasterReceipt r,TenantId t,DateTimeOffset n)=>r.TenantId==t&&r.Fingerprint.Length==64&&r.ExpiresAtUtc>n; }
    /// <summary>
    /// Like MajorIds, each call yields a Committed reservation with a new Guid.
    /// </summary>
    private sealed class MiddleIds : IMiddleIdReservationStore { public Task<MiddleIdReservation> ReserveAsync(MiddleIdReservationKey k,CancellationToken ct)=>Task.FromResult(new MiddleIdReservation(MiddleIdReservationOutcome.Committed,new(Guid.NewGuid()),DateTimeOffset.UtcNow,k.IntentFingerprint)); }
    /// <summary>
    /// Mirrors MajorRepo, advancing the major version, active middle count and middle count version
    /// by one. FindAsync never finds a stored operation.
    /// </summary>
    private sealed class MiddleRepo : IMiddleAtomicRepository { public Task<CreateMiddleStoreReceipt> CreateAsync(MiddleIdReservationKey k,MiddleAggregate m,MiddleParentAuthorityReceipt a,CancellationToken ct)=>Task.FromResult(new CreateMiddleStoreReceipt(CreateMiddleStoreOutcome.Committed,m.TenantId,m.ProjectId,m.MajorId,m.MiddleId,a.MajorVersion,new(a.MajorVersion.Value+1),a.ActiveMiddleCount,a.ActiveMiddleCount+1,a.MiddleCountVersion,new(a.MiddleCountVersion.Value+1),a.ActiveMiddleCount+1,new(1),k.OperationId,k.IntentFingerprint,1,1,1,0,0,0,0)); public Task<CreateMiddleStoreReceipt?> FindAsync(MiddleIdReservationKey k,CancellationToken ct)=>Task.FromResult<CreateMiddleStoreReceipt?>(null); }
}
