/*
 * Registers a new project from the GUI in a fixed order: it re-authorizes the actor, composes a
 * creation runtime, creates the basic-info record, prepares the document and process folders, and
 * then saves the local projection. When a step after the record exists fails, the code removes the
 * folders made so far and asks the repository to compensate the created record. If that
 * compensation does not succeed, the message tells the user not to retry. For every handled
 * failure, SaveAsync returns false with LastFailureMessage set instead of throwing, and it
 * disposes a composed runtime in its finally block.
 */
using ProgressBoard.Application.Folder;
using ProgressBoard.Application.Project;
using ProgressBoard.Application.ProcessFolders;
using ProgressBoard.Core.Identity;
using ProgressBoard.Core.Session;
using ProgressBoard.Domain.Common;
using System.Text;

namespace ProgressBoard.Infrastructure.Project;
/// <summary>認可済み実行面で新規行をfail-closedへ登録する。</summary>
public sealed class ProjectGuiCreationCoordinator
{
    private readonly INewProjectActorContextProvider actorProvider;
    private readonly string databaseRootPath;
    private readonly string keyRootPath;
    private readonly IProjectStoreKeyProtector? storeKeyProtector;
    private readonly Func<DateTimeOffset> now;
    /// <summary>
    /// This table is keyed by the ProjectData instance, so repeated SaveAsync calls with the same
    /// object reuse one OperationId for the create request. An entry lives only as long as that
    /// object is reachable.
    /// </summary>
    private readonly System.Runtime.CompilerServices.ConditionalWeakTable<ProjectData, OperationHolder>
        operations = new();
    public ProjectGuiCreationCoordinator(INewProjectActorContextProvider actors,
        string databaseRoot, string keyRoot, Func<DateTimeOffset>? clock = null,
        IProjectStoreKeyProtector? keyProtector = null)
    { actorProvider = actors; databaseRootPath = databaseRoot; keyRootPath = keyRoot; storeKeyProtector = keyProtector;
      // Without a clock the coordinator uses UtcNow, and the failure message starts empty so
      // readers never see null.
      now = clock ?? (() => DateTimeOffset.UtcNow); LastFailureMessage = ""; }
    public string LastFailureMessage { get; private set; }
    public async Task<bool> SaveAsync(string dataFolder, ProjectData project,
        Func<ProjectData, Task<bool>> saveProjection, CancellationToken ct)
    {
        // Clearing this first makes the message describe only the current call, and an empty
        // message means success.
        LastFailureMessage = "";
        ArgumentNullException.ThrowIfNull(project); ArgumentNullException.ThrowIfNull(saveProjection);
        // The variable ready is declared outside the try so that the finally block can dispose
        // whatever runtime was composed.
        var access = await actorProvider.ReauthorizeAsync(ct); ProjectCreationRuntimeReady? ready = null;
        try
        {
            // A denied result or an unusable context ends the call before any database is opened.
            if (!access.Allowed || access.Context is not { IsUsable: true } actor)
                return Fail("ログイン権限を再確認できません。ログイン状態を確認してから再試行してください。");
            var session = new ActiveSession(actor.Tenant, actor.User,
                new ExternalUserRef("LandeRia", actor.User.Value.ToString("D"), actor.ReauthorizedAtUtc),
                actor.ReauthorizedAtUtc, SessionState.Active);
            // The scope is hashed from the tenant id alone, so every call for one tenant produces
            // the same scope id, which fills both id slots of the key.
            var scope = new ResourceId(StableGuid("creation-scope", actor.Tenant.Value.ToString("D")));
            var scopeKey = new ResourceKey(actor.Tenant, scope, scope);
            var runtime = await new ProjectCreationRuntimeComposition(
                    new Sqlite3McProjectAuthorityStoreProtectionProvider(databaseRootPath, keyRootPath, actor, now, storeKeyProtector),
                    new ActorAuthorizer(actor), now)
                .ComposeAsync(session, scopeKey, ct);
            if (runtime is not ProjectCreationRuntimeReady engine)
                return Fail("登録用データベースを開けません。保存先または暗号鍵の状態を管理者へ確認してください。");
            ready = engine;
            var kind = (project.Kind ?? "").Trim(); var customer = (project.PartnerCode ?? "").Trim();
            if (kind.Length == 0) return Fail("プロジェクト属性を選択してください。");
            // An empty partner code falls back to a tenant-owned customer code built from the
            // tenant GUID in "N" form, which is 32 hex digits without hyphens.
            if (customer.Length == 0)
                customer = "TENANT-OWN-" + actor.Tenant.Value.ToString("N");
            var master = engine.Selections.SynchronizeMaster(actor.Tenant, kind, "kind:" + kind);
            var selectedCustomer = engine.Selections.SynchronizeCustomer(actor.Tenant, customer, "customer:" + customer, true);
            // The master and customer have already been synchronized when this check runs, so a
            // missing or unparseable end date fails after those writes.
            if (!DateOnly.TryParse(project.EndDate, out var end))
                return Fail("終了予定日を入力してください。");
            var plannedStart = PlannedStartForNewProject(
                DateOnly.FromDateTime(now().LocalDateTime), end);
            // GetValue runs the factory only when the object has no holder yet, so a retry keeps
            // the first generated id.
            var operation = operations.GetValue(project,
                _ => new OperationHolder(new OperationId(
                    "GUI-PROJECT-" + Guid.NewGuid().ToString("N")))).Value;
            var basicInfoResult = await engine.Service.ExecuteAsync(new CreateProjectBasicInfoRequest(
                session, scopeKey, operation, project.Name, plannedStart, end,
                master, selectedCustomer), ct);
            if (basicInfoResult is not CreateProjectBasicInfoReady basicInfo)
                return Fail(basicInfoResult switch
                {
                    CreateProjectBasicInfoInvalid invalid =>
                        invalid.SafeMessage + " 入力は保持しています。修正して再試行してください。",
                    CreateProjectBasicInfoOutcomeUnknown =>
                        "保存結果を確定できません。入力は保持しています。再試行せず、管理者に確認してください。",
                    CreateProjectBasicInfoConflict =>
                        "登録操作が競合しました。入力は保持しています。再試行せず、管理者に確認してください。",
                    CreateProjectBasicInfoDenied denied =>
                        denied.SafeMessage + " 入力は保持しています。",
                    CreateProjectBasicInfoCancelled =>
                        "登録を取り消しました。入力は保持しています。",
                    _ => "保存先を確認できません。入力は保持しています。再試行せず、管理者に確認してください。"
                });
            // The new ids are written back onto the project object before the folder and
            // projection steps, which receive this same object.
            project.ProjectId = basicInfo.ProjectId.Value;
            (project.BasicInfo ??= new BasicInfoData()).ProjectId = basicInfo.ProjectId.Value;
            project.BasicInfo.BasicInfoId = basicInfo.BasicInfoId.Value;
            var key = new ProjectBasicInfoCreateKey(actor.Tenant, actor.User, "Project.CreateWithBasicInfo", operation);
            var folderPreparation = ProjectFolder.PrepareNewProject(dataFolder, project);
            // Any non-blank notice counts as failure. Compensation uses CancellationToken.None so
            // that a cancelled caller does not skip the undo.
            if (!string.IsNullOrWhiteSpace(folderPreparation.Result.Notice))
                return Fail(await engine.Repository.CompensateCreateAsync(key, basicInfo.ProjectId,
                        basicInfo.BasicInfoId, basicInfo.AggregateFingerprint, CancellationToken.None)
                    ? "資料フォルダーを準備できません。保存先を確認してください。"
                        + folderPreparation.Result.Notice
                    : "保存結果を確定できません。再試行せず、管理者に確認してください。");
            // The value rootCreated records whether EnsureRoot made the root, and it is later
            // passed to RollbackCreatedRoot. The prepared project folder is rolled back before the
            // record is compensated.
            if (!ProcessFolderService.EnsureRoot(dataFolder, project, out var rootCreated).Ok)
            {
                ProjectFolder.RollbackPreparedNewProject(folderPreparation);
                return Fail(await engine.Repository.CompensateCreateAsync(key,
                        basicInfo.ProjectId, basicInfo.BasicInfoId,
                        basicInfo.AggregateFingerprint, CancellationToken.None)
                    ? "工程フォルダを作れなかったため登録を取り消しました。入力は保持しています。保存先を確認して再試行してください。"
                    : "保存結果を確定できません。再試行せず、管理者に確認してください。");
            }
            try
            {
                // A false result and a thrown exception take the same undo path: process root,
                // then prepared folder, then compensation. Only the message text differs, and the
                // exception is swallowed.
                if (await saveProjection(project)) return true;
                ProcessFolderService.RollbackCreatedRoot(dataFolder, project, rootCreated);
                ProjectFolder.RollbackPreparedNewProject(folderPreparation);
                return Fail(await engine.Repository.CompensateCreateAsync(key, basicInfo.ProjectId,
                        basicInfo.BasicInfoId, basicInfo.AggregateFingerprint, CancellationToken.None)
                    ? "台帳を保存できなかったため登録を取り消しました。入力を確認して再試行してください。"
                    : "保存結果を確定できません。再試行せず、管理者に確認してください。");
            }
            catch
            {
                ProcessFolderService.RollbackCreatedRoot(dataFolder, project, rootCreated);
                ProjectFolder.RollbackPreparedNewProject(folderPreparation);
                return Fail(await engine.Repository.CompensateCreateAsync(key, basicInfo.ProjectId,
                        basicInfo.BasicInfoId, basicInfo.AggregateFingerprint, CancellationToken.None)
                    ? "台帳へ保存できなかったため登録を取り消しました。入力は保持しています。保存先を確認して再試行してください。"
                    : "保存結果を確定できません。再試行せず、管理者に確認してください。");
            }
        }
        finally
        {
            // The runtime is disposed on every exit once composition returned a ready engine,
            // including early failures and exceptions.
            if (ready is not null) await ready.DisposeAsync();
        }
    }
    private bool Fail(string message) { LastFailureMessage = message; return false; }
    /// <summary>
    /// The start is today unless the end date has already passed, in which case the start equals
    /// the end, so the start is never after the end. For example, if the end is three days before
    /// today, the start is set to that same end date.
    /// </summary>
    public static DateOnly PlannedStartForNewProject(
        DateOnly today, DateOnly end) => end < today ? end : today;
    private sealed record OperationHolder(OperationId Value);
    /// <summary>
    /// Allows only when the session is usable, its tenant and user match the reauthorized actor,
    /// the capability is "Project.Create", and Permission.CanWriteProjectsNow() is true. Every
    /// other case is denied with NoGrant, and the resource key is not examined.
    /// </summary>
    private sealed class ActorAuthorizer(NewProjectActorContext actor) : ICapabilityAuthorizer
    {
        public AuthorizationDecision Authorize(ActiveSession s, ResourceKey r, string capability)
            => s.IsUsable && s.Tenant == actor.Tenant && s.User == actor.User
               && capability == "Project.Create" && Permission.CanWriteProjectsNow()
                ? AuthorizationDecision.Allow : AuthorizationDecision.Deny(DenyReason.NoGrant);
    }
    /// <summary>
    /// Builds a deterministic GUID from the SHA-256 hash of a prefixed "kind/value" string, taking
    /// the first 16 bytes, so the same inputs always produce the same id.
    /// </summary>
    private static Guid StableGuid(string kind, string value)
    {
        var digest = System.Security.Cryptography.SHA256
            .HashData(Encoding.UTF8.GetBytes("nws/project/" + kind + "/" + value));
        Span<byte> b = stackalloc byte[16];
        digest.AsSpan(0, 16).CopyTo(b);
        // Sets the version nibble to 4 and the top two variant bits of byte 8 to binary 10, so the
        // result carries the standard version 4 and RFC 4122 variant markers.
        b[6] = (byte)((b[6] & 0x0F) | 0x40);
        b[8] = (byte)((b[8] & 0x3F) | 0x80);
        return new(b);
    }
}
