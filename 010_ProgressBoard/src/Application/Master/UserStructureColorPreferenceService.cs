/*
 * Previews, saves and resets one user's display-color preference for a project's major or middle
 * entity, or for a canonical master definition across all of the user's projects in a tenant.
 * Preview reads the store directly. Save and Reset run inside `_store.Transact`, whose callback
 * returns a mutation flagged true by `Commit` or false by `No`. Each write checks permission and
 * request shape, replays or rejects a repeated operation id by its fingerprint, checks the
 * document version, validates the target and the preference history, and checks the palette. It
 * then ends the old row, appends events, bumps `AuthorityVersion` and stores a receipt. Helpers
 * report rule breaks by throwing `PreferenceException`, which each public method turns into a
 * validation failure.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using ProgressBoard.Application.Common;
using ProgressBoard.Core.Identity;
using ProgressBoard.Core.Session;
using ProgressBoard.Domain.Common;
using ProgressBoard.Domain.Master;
using ProgressBoard.Infrastructure.Master;

namespace ProgressBoard.Application.Master;

public sealed class UserStructureColorPreferenceService : IUserStructureColorPreferenceService
{
    private readonly IPmMasterAuthorityStore _store;
    private readonly ICapabilityAuthorizer _authorizer;
    /// <summary>
    /// These command codes are stored in receipts and are the first fingerprint field, so a Save
    /// and a Reset that reuse one operation id never match each other's receipt.
    /// </summary>
    private const string SaveCommand = "SaveUserStructureColorPreference";
    private const string ResetCommand = "ResetUserStructureColorPreference";

    public UserStructureColorPreferenceService(IPmMasterAuthorityStore store, ICapabilityAuthorizer authorizer)
    {
        _store = store;
        _authorizer = authorizer;
    }

    /// <summary>
    /// Authorizes against the screen's own scope and reads without a transaction. Any
    /// `PreferenceException` from `View`, such as a missing entity or duplicate active rows,
    /// becomes a validation failure rather than a conflict.
    /// </summary>
    public Task<ServiceResult<UserStructureColorPreferenceView>> PreviewAsync(QueryContext context, StructureColorTarget target, CancellationToken cancellationToken)
    {
        if (!Allowed(context.Session, context.Screen.Scope)) return Task.FromResult<ServiceResult<UserStructureColorPreferenceView>>(Deny());
        if (target is null || target.TargetId == Guid.Empty) return Task.FromResult<ServiceResult<UserStructureColorPreferenceView>>(Invalid("TargetRequired", "表示色の対象を1件指定してください。"));
        try
        {
            var document = _store.Read();
            return Task.FromResult<ServiceResult<UserStructureColorPreferenceView>>(new ServiceSucceeded<UserStructureColorPreferenceView>(View(document, context.Session.Tenant, context.Session.User, context.Screen.Scope.Project, target), new EntityVersion(document.AuthorityVersion)));
        }
        catch (PreferenceException exception) { return Task.FromResult<ServiceResult<UserStructureColorPreferenceView>>(Invalid(exception.Code, exception.Message)); }
    }

    public Task<ServiceResult<UserStructureColorPreferenceView>> SaveAsync(CommandContext context, SaveStructureColorPreferenceRequest request, CancellationToken cancellationToken)
    {
        // Denies when the session is unusable, its tenant differs from the request project's
        // tenant, `Project.Read` is not granted, the screen scope is another project, or the
        // context and request carry different operation ids.
        if (!Allowed(context.Session, request.AuthorizationProject) || context.Screen.Scope != request.AuthorizationProject || context.OperationId != request.OperationId)
            return Task.FromResult<ServiceResult<UserStructureColorPreferenceView>>(Deny());
        // Shape checks come after authorization, so an unauthorized caller always gets
        // PermissionDenied, never a hint about which field was wrong.
        if (request.Target is null || request.Target.TargetId == Guid.Empty || !request.OperationId.IsValid)
            return Task.FromResult<ServiceResult<UserStructureColorPreferenceView>>(Invalid("TargetRequired", "表示色の対象とOperationIDを指定してください。"));
        // Computed outside the transaction from request values only, so a retry with identical
        // input yields the identical hash stored in the receipt.
        var fingerprint = SaveFingerprint(context, request);
        try
        {
            return Task.FromResult(_store.Transact<ServiceResult<UserStructureColorPreferenceView>>(document =>
            {
                // A receipt matches on tenant, actor, command code and operation id. The
                // fingerprint then decides between an idempotent replay and OperationConflict.
                var receipt = FindReceipt(document, context, SaveCommand, request.OperationId);
                if (receipt is not null)
                {
                    // A replay commits nothing and returns the view of the current document, which
                    // may differ from what the first call returned if later writes happened.
                    if (receipt.RequestFingerprint != fingerprint) return No(new ServiceConflict<UserStructureColorPreferenceView>(new ServiceFailure("OperationConflict", "同じ操作IDの内容が異なります。"), new EntityVersion(document.AuthorityVersion)), document);
                    return No(new ServiceSucceeded<UserStructureColorPreferenceView>(View(document, context.Session.Tenant, context.Session.User, request.AuthorizationProject.Project, request.Target), new EntityVersion(document.AuthorityVersion)), document);
                }
                // Checked after the receipt lookup, so a legitimate retry still replays even
                // though its own earlier commit moved `AuthorityVersion` past the value it sent.
                if (document.AuthorityVersion != request.ExpectedAuthorityVersion.Value)
                    return No(new ServiceConflict<UserStructureColorPreferenceView>(new ServiceFailure("StaleVersion", "表示色が更新されています。"), new EntityVersion(document.AuthorityVersion)), document);
                // Throws instead of returning; the catch around `Transact` maps the code and
                // message to a validation failure.
                ValidateTarget(document, context.Session.Tenant, request.AuthorizationProject.Project, request.Scope, request.Target);
                var palette = ActivatedPalette(document, context.Session.Tenant);
                // The client must have seen exactly the activated palette version and content
                // hash. `All` is true when no token is both equal to the requested one and active,
                // including an empty token list, so those cases are rejected.
                if (request.ExpectedPaletteVersion != palette.PaletteVersion || request.ExpectedPaletteContentHash != palette.ContentHash ||
                    palette.Tokens.All(x => x.Token != request.PaletteToken || !x.IsActive))
                    return No(Invalid("PaletteTokenInvalid", "有効な表示色とpalette版を選択してください。"), document);
                // Tenant-wide rows are stored with a null project, so `Active` and `Latest` must
                // query with null for that scope.
                var project = request.Scope == StructureColorPreferenceScope.CurrentProject ? request.AuthorizationProject.Project : (ResourceId?)null;
                var old = Active(document, context.Session.Tenant, context.Session.User, project, request.Scope, request.Target);
                // Nullable comparison: with no active row the client must send null, otherwise the
                // exact version. For example, active version 3 with expected 3 proceeds, while
                // expected null or 2 gives StalePreference.
                if (old?.EntityVersion != request.ExpectedPreferenceVersion)
                    return No(new ServiceConflict<UserStructureColorPreferenceView>(new ServiceFailure("StalePreference", "表示色設定が更新されています。"), new EntityVersion(document.AuthorityVersion)), document);
                var latest = Latest(document, context.Session.Tenant, context.Session.User, project, request.Scope, request.Target);
                // An active row must also be the highest-versioned hash-bearing row, or the
                // version chain computed below would collide.
                if (old is not null && latest?.PreferenceId != old.PreferenceId) throw new PreferenceException("PreferenceTimelineInvalid", "表示色設定の履歴順が不正です。");
                var now = DateTimeOffset.UtcNow;
                // Re-creating after a reset must not be stamped earlier than the previous row's
                // end time, which keeps the timeline ordered.
                if (old is null && latest?.EndedAtUtc is { } endedAt && now < endedAt) throw new PreferenceException("PreferenceClockInvalid", "終了済み表示色より前の時刻では再設定できません。");
                var nextVersion = NextNewVersion(old, latest);
                // The old row is ended before the new row is added. `End` raises its version by
                // one, and `NextNewVersion` has already reserved one more for the new row.
                if (old is not null) End(document, old, context.Session.User, request.OperationId, now);
                // The palette version and hash come from the activated palette, which the check
                // above proved equal to what the client expected.
                var added = new UserStructureColorPreference(Guid.NewGuid(), context.Session.Tenant, context.Session.User, project, request.Scope, request.Target.Kind, request.Target.TargetId, request.PaletteToken, palette.PaletteVersion, nextVersion, now, palette.ContentHash);
                document.UserColorPreferences.Add(added);
                // Before-values are null when nothing was active. `ValidateHistory` later requires
                // this to be the row's only Saved event, with after-values equal to the row.
                document.UserColorPreferenceEvents.Add(new UserStructureColorPreferenceEvent(Guid.NewGuid(), added.PreferenceId, StructureColorPreferenceEventKind.Saved, context.Session.User, request.OperationId, now, old?.PaletteToken, old?.PaletteVersion, old?.PaletteContentHash, added.PaletteToken, added.PaletteVersion, added.PaletteContentHash));
                document.AuthorityVersion++;
                // `ResultVersion` records the already-incremented document version, the same value
                // returned in the committed result.
                document.OperationReceipts.Add(new StoredOperationReceipt { TenantId = context.Session.Tenant.Value, ActorUserId = context.Session.User.Value, OperationId = request.OperationId.Value, CommandCode = SaveCommand, RequestFingerprint = fingerprint, ResultPreferenceId = added.PreferenceId, ResultVersion = document.AuthorityVersion });
                return Commit(document, View(document, context.Session.Tenant, context.Session.User, request.AuthorizationProject.Project, request.Target));
            }));
        }
        catch (PreferenceException exception) { return Task.FromResult<ServiceResult<UserStructureColorPreferenceView>>(Invalid(exception.Code, exception.Message)); }
    }

    /// <summary>
    /// Mirrors `SaveAsync` with its own command code. The difference is that Reset only ends the
    /// active row and never adds a new one.
    /// </summary>
    public Task<ServiceResult<UserStructureColorPreferenceView>> ResetAsync(CommandContext context, ResetStructureColorPreferenceRequest request, CancellationToken cancellationToken)
    {
        if (!Allowed(context.Session, request.AuthorizationProject) || context.Screen.Scope != request.AuthorizationProject || context.OperationId != request.OperationId)
            return Task.FromResult<ServiceResult<UserStructureColorPreferenceView>>(Deny());
        if (request.Target is null || request.Target.TargetId == Guid.Empty || !request.OperationId.IsValid)
            return Task.FromResult<ServiceResult<UserStructureColorPreferenceView>>(Invalid("TargetRequired", "表示色の対象とOperationIDを指定してください。"));
        var fingerprint = ResetFingerprint(context, request);
        try
        {
            return Task.FromResult(_store.Transact<ServiceResult<UserStructureColorPreferenceView>>(document =>
            {
                var receipt = FindReceipt(document, context, ResetCommand, request.OperationId);
                if (receipt is not null)
                {
                    if (receipt.RequestFingerprint != fingerprint) return No(new ServiceConflict<UserStructureColorPreferenceView>(new ServiceFailure("OperationConflict", "同じ操作IDの内容が異なります。"), new EntityVersion(document.AuthorityVersion)), document);
                    return No(new ServiceSucceeded<UserStructureColorPreferenceView>(View(document, context.Session.Tenant, context.Session.User, request.AuthorizationProject.Project, request.Target), new EntityVersion(document.AuthorityVersion)), document);
                }
                if (document.AuthorityVersion != request.ExpectedAuthorityVersion.Value)
                    return No(new ServiceConflict<UserStructureColorPreferenceView>(new ServiceFailure("StaleVersion", "表示色が更新されています。"), new EntityVersion(document.AuthorityVersion)), document);
                ValidateTarget(document, context.Session.Tenant, request.AuthorizationProject.Project, request.Scope, request.Target);
                var project = request.Scope == StructureColorPreferenceScope.CurrentProject ? request.AuthorizationProject.Project : (ResourceId?)null;
                var old = Active(document, context.Session.Tenant, context.Session.User, project, request.Scope, request.Target);
                // Reset needs an active row and its exact version. An expected version with
                // nothing active is StalePreference, not a no-op success.
                if (old is null || old.EntityVersion != request.ExpectedPreferenceVersion) return No(new ServiceConflict<UserStructureColorPreferenceView>(new ServiceFailure("StalePreference", "表示色設定が更新されています。"), new EntityVersion(document.AuthorityVersion)), document);
                var palette = ActivatedPalette(document, context.Session.Tenant);
                // The stored row must still match the activated palette's version and hash, and
                // its token must exist there. Unlike Save, the token need not be active.
                if (old.PaletteVersion != palette.PaletteVersion || old.PaletteContentHash != palette.ContentHash || palette.Tokens.All(token => token.Token != old.PaletteToken))
                    return No(Invalid("PaletteUnavailable", "保存済み表示色のpalette版を検証できません。"), document);
                // After ending the row, `View` falls through to the next precedence level:
                // tenant-wide preference, entity snapshot, or the default token.
                End(document, old, context.Session.User, request.OperationId, DateTimeOffset.UtcNow);
                document.AuthorityVersion++;
                // The receipt points at the ended row, since no new row exists.
                document.OperationReceipts.Add(new StoredOperationReceipt { TenantId = context.Session.Tenant.Value, ActorUserId = context.Session.User.Value, OperationId = request.OperationId.Value, CommandCode = ResetCommand, RequestFingerprint = fingerprint, ResultPreferenceId = old.PreferenceId, ResultVersion = document.AuthorityVersion });
                return Commit(document, View(document, context.Session.Tenant, context.Session.User, request.AuthorizationProject.Project, request.Target));
            }));
        }
        catch (PreferenceException exception) { return Task.FromResult<ServiceResult<UserStructureColorPreferenceView>>(Invalid(exception.Code, exception.Message)); }
    }

    /// <summary>
    /// A session from another tenant is denied before the authorizer is consulted; the only
    /// capability checked is `Project.Read`.
    /// </summary>
    private bool Allowed(ActiveSession s, ResourceKey p) => s.IsUsable && s.Tenant == p.Tenant && _authorizer.Authorize(s, p, "Project.Read").Allowed;

    /// <summary>
    /// Scope and kind must pair: CurrentProject accepts only MajorEntity or MiddleEntity, and
    /// TenantAllMyProjects only the other kinds.
    /// </summary>
    private static void ValidateTarget(PmMasterAuthorityDocument d, TenantId tenant, ResourceId project, StructureColorPreferenceScope scope, StructureColorTarget t)
    {
        var structural = t.Kind is StructureColorTargetKind.MajorEntity or StructureColorTargetKind.MiddleEntity;
        if ((scope == StructureColorPreferenceScope.CurrentProject && !structural) || (scope == StructureColorPreferenceScope.TenantAllMyProjects && structural))
            throw new PreferenceException("TargetScopeMismatch", "設定範囲と対象種別が一致しません。");
        if (scope == StructureColorPreferenceScope.CurrentProject)
        {
            // Project lookup is limited to the session tenant. MiddleEntity targets are searched
            // through every major's middles.
            var p = d.Projects.SingleOrDefault(x => x.TenantId == tenant.Value && x.ProjectId == project.Value) ?? throw new PreferenceException("ProjectNotFound", "Projectが見つかりません。");
            var exists = t.Kind == StructureColorTargetKind.MajorEntity
                ? p.Majors.Any(x => x.MajorId == t.TargetId)
                : p.Majors.SelectMany(x => x.Middles).Any(x => x.MiddleId == t.TargetId);
            if (!exists) throw new PreferenceException("TargetNotFound", "Project内の対象が見つかりません。");
        }
        else
        {
            // Tenant-wide targets must be records of the canonical seed manifest. Any kind other
            // than MajorMaster is checked as a MiddleDefinition, and ids not in the manifest are
            // rejected as custom names.
            var system = PmMasterSeedManifestV2.CreateCanonical(tenant);
            var type = t.Kind == StructureColorTargetKind.MajorMaster ? PmMasterType.MajorDefinition : PmMasterType.MiddleDefinition;
            if (!system.Records.Any(x => x.StableMasterId == t.TargetId && x.MasterType == type)) throw new PreferenceException("CustomTenantTargetDenied", "個別名称は全Project共通色へ設定できません。");
        }
    }

    /// <summary>
    /// Every matching row, ended or not, passes through `ValidateHistory` first, so one corrupt
    /// historical row blocks reads and writes for that target.
    /// </summary>
    private static UserStructureColorPreference? Active(PmMasterAuthorityDocument d, TenantId tenant, UserId user, ResourceId? project, StructureColorPreferenceScope scope, StructureColorTarget t)
    {
        var rows = d.UserColorPreferences.Where(x => x.TenantId == tenant && x.UserId == user && x.ProjectId == project && x.Scope == scope && x.TargetKind == t.Kind && x.TargetId == t.TargetId).ToArray();
        foreach (var row in rows) ValidateHistory(d, row);
        // A row counts as active when it has no end time and either carries a hash or is a legacy
        // row without an Ended event. `Take(2)` is enough to detect duplicates.
        var active = rows.Where(x => x.EndedAtUtc is null && (!string.IsNullOrEmpty(x.PaletteContentHash) || !d.UserColorPreferenceEvents.Any(e => e.PreferenceId == x.PreferenceId && e.Kind == StructureColorPreferenceEventKind.Ended))).Take(2).ToList();
        // A single active legacy row without a hash cannot be used or replaced, so Save and Reset
        // stay blocked until it gains identity and hash data.
        if (active.Count == 1 && string.IsNullOrEmpty(active[0].PaletteContentHash)) throw new PreferenceException("LegacyPreferenceInventoryRequired", "旧表示色rowはidentity/hash inventory完了まで適用・更新できません。");
        return active.Count switch { 0 => null, 1 => active[0], _ => throw new PreferenceException("DuplicateActivePreference", "表示色設定が重複しています。") };
    }

    /// <summary>
    /// Only hash-bearing rows count. The highest `EntityVersion` must belong to exactly one row,
    /// for example versions {1, 3, 3} throw.
    /// </summary>
    private static UserStructureColorPreference? Latest(PmMasterAuthorityDocument d, TenantId tenant, UserId user, ResourceId? project, StructureColorPreferenceScope scope, StructureColorTarget t)
    {
        var rows = d.UserColorPreferences.Where(x => x.TenantId == tenant && x.UserId == user && x.ProjectId == project && x.Scope == scope && x.TargetKind == t.Kind && x.TargetId == t.TargetId && !string.IsNullOrEmpty(x.PaletteContentHash)).ToArray();
        if (rows.Length == 0) return null;
        var version = rows.Max(x => x.EntityVersion.Value);
        var latest = rows.Where(x => x.EntityVersion.Value == version).Take(2).ToArray();
        if (latest.Length != 1) throw new PreferenceException("PreferenceTimelineInvalid", "表示色設定の最新履歴が一意ではありません。");
        return latest[0];
    }

    /// <summary>
    /// For entity targets, the entity is mapped by `ReservedSeedCode` to its canonical master
    /// record to find the tenant-wide key. With no match the id stays `Guid.Empty` and the
    /// tenant-wide lookup is skipped.
    /// </summary>
    private static UserStructureColorPreferenceView View(PmMasterAuthorityDocument d, TenantId tenant, UserId user, ResourceId project, StructureColorTarget requested)
    {
        var system = PmMasterSeedManifestV2.CreateCanonical(tenant);
        // The default token starts as pm.structure.slate and is replaced by the entity's snapshot
        // token when one exists. For master kinds, `p` is unused and the requested target is
        // queried directly.
        var p = d.Projects.SingleOrDefault(x => x.TenantId == tenant.Value && x.ProjectId == project.Value); StructureColorTarget target = requested; var defaultToken = "pm.structure.slate"; UserStructureColorPreference? currentProject = null;
        if (requested.Kind == StructureColorTargetKind.MajorEntity)
        {
            var m = p?.Majors.SingleOrDefault(x => x.MajorId == requested.TargetId) ?? throw new PreferenceException("TargetNotFound", "Majorが見つかりません。"); var rec = system.Records.SingleOrDefault(x => x.MasterType == PmMasterType.MajorDefinition && x.ReservedSeedCode == m.ReservedSeedCode); target = new(StructureColorTargetKind.MajorMaster, rec?.StableMasterId ?? Guid.Empty); defaultToken = m.ColorSnapshot?.PaletteTokenSnapshot ?? defaultToken; currentProject = Active(d, tenant, user, project, StructureColorPreferenceScope.CurrentProject, requested);
        }
        else if (requested.Kind == StructureColorTargetKind.MiddleEntity)
        {
            var m = p?.Majors.SelectMany(x => x.Middles).SingleOrDefault(x => x.MiddleId == requested.TargetId) ?? throw new PreferenceException("TargetNotFound", "Middleが見つかりません。"); var rec = system.Records.SingleOrDefault(x => x.MasterType == PmMasterType.MiddleDefinition && x.ReservedSeedCode == m.ReservedSeedCode); target = new(StructureColorTargetKind.MiddleMaster, rec?.StableMasterId ?? Guid.Empty); defaultToken = m.ColorSnapshot?.PaletteTokenSnapshot ?? defaultToken; currentProject = Active(d, tenant, user, project, StructureColorPreferenceScope.CurrentProject, requested);
        }
        // Both lookups go through `Active`, so a legacy or duplicate row makes the whole view fail
        // instead of silently picking one.
        var all = target.TargetId == Guid.Empty ? null : Active(d, tenant, user, null, StructureColorPreferenceScope.TenantAllMyProjects, target);
        // Precedence is project preference, then tenant-wide preference, then the entity's
        // snapshot color, then the default token. The source is marked Override whenever
        // either preference exists.
        return new(requested, currentProject, all, defaultToken, currentProject?.PaletteToken ?? all?.PaletteToken ?? defaultToken, currentProject is not null || all is not null ? ProjectColorSource.Override : ProjectColorSource.Inherited, new EntityVersion(d.AuthorityVersion));
    }

    /// <summary>
    /// Resolves the last-known-good palette from the tenant's canonical seed and the stored
    /// activation receipts. `PmColorException` is rethrown as `PreferenceException` so the callers'
    /// catch handles it.
    /// </summary>
    private static PmColorPalette ActivatedPalette(PmMasterAuthorityDocument d, TenantId tenant)
    {
        var seed = PmColorPaletteV1.CreateCanonical(tenant);
        try { return PmColorPaletteLastKnownGood.Resolve(seed, tenant, d.PaletteActivationReceipts); }
        catch (PmColorException) { throw new PreferenceException("PaletteUnavailable", "検証済みpalette activation receiptがありません。"); }
    }

    /// <summary>
    /// Legacy rows with no hash may carry no end data. Other rows need a well-formed hash, an end
    /// time and ender set together, and only the row's owner as ender.
    /// </summary>
    private static void ValidateHistory(PmMasterAuthorityDocument d, UserStructureColorPreference p)
    {
        if (string.IsNullOrEmpty(p.PaletteContentHash))
        {
            if (p.EndedAtUtc is not null || p.EndedBy is not null) throw new PreferenceException("LegacyPreferenceInvalid", "旧表示色rowへ新schema値が部分保存されています。");
            return;
        }
        if (!Hash(p.PaletteContentHash) || (p.EndedAtUtc is null) != (p.EndedBy is null) || !(p.EndedBy is null || p.EndedBy == p.UserId))
            throw new PreferenceException("PreferenceIntegrityInvalid", "表示色rowのhash/終了情報が不正です。");
        var events = d.UserColorPreferenceEvents.Where(x => x.PreferenceId == p.PreferenceId).ToArray();
        var saved = events.Where(x => x.Kind == StructureColorPreferenceEventKind.Saved).ToArray();
        var ended = events.Where(x => x.Kind == StructureColorPreferenceEventKind.Ended).ToArray();
        // Exactly one Saved event, by the owner, whose after-values equal the row's token, version
        // and hash.
        if (saved.Length != 1 || saved[0].ActorUserId != p.UserId || saved[0].AfterPaletteToken != p.PaletteToken || saved[0].AfterPaletteVersion != p.PaletteVersion || saved[0].AfterPaletteContentHash != p.PaletteContentHash)
            throw new PreferenceException("PreferenceEventInvalid", "表示色Saved eventがrowと一致しません。");
        if (p.EndedAtUtc is null)
        {
            // The else branch accepts an ended row only with exactly one Ended event carrying the
            // same actor, time and before-values and null after-values, the shape that `End`
            // writes.
            if (ended.Length != 0) throw new PreferenceException("PreferenceEventInvalid", "active rowにEnded eventがあります。");
        }
        else if (ended.Length != 1 || ended[0].ActorUserId != p.EndedBy || ended[0].OccurredAtUtc != p.EndedAtUtc || ended[0].BeforePaletteToken != p.PaletteToken || ended[0].BeforePaletteVersion != p.PaletteVersion || ended[0].BeforePaletteContentHash != p.PaletteContentHash || ended[0].AfterPaletteToken is not null || ended[0].AfterPaletteVersion is not null || ended[0].AfterPaletteContentHash is not null)
            throw new PreferenceException("PreferenceEventInvalid", "表示色Ended eventがrow/actorと一致しません。");
    }
    /// <summary>
    /// Accepts only 64 uppercase hex characters, the shape `Convert.ToHexString` gives for a
    /// 32-byte digest; lowercase is rejected.
    /// </summary>
    private static bool Hash(string value) => value.Length == 64 && value.All(c => c is >='0' and <='9' or >='A' and <='F');
    /// <summary>
    /// Replaces the row in place with a copy that has a version raised by one and the end time and
    /// actor set, then appends the matching Ended event.
    /// </summary>
    private static void End(PmMasterAuthorityDocument d, UserStructureColorPreference p, UserId actor, OperationId op, DateTimeOffset now)
    {
        var index = d.UserColorPreferences.FindIndex(x => x.PreferenceId == p.PreferenceId);
        if (index < 0) throw new PreferenceException("PreferenceNotFound", "表示色設定が見つかりません。");
        long nextVersion;
        // `checked` turns overflow at `long.MaxValue` into PreferenceVersionOverflow instead of
        // wrapping to a negative version.
        try { nextVersion = checked(p.EntityVersion.Value + 1L); }
        catch (OverflowException) { throw new PreferenceException("PreferenceVersionOverflow", "表示色設定のversion上限を超えました。"); }
        d.UserColorPreferences[index] = p with { EntityVersion = new EntityVersion(nextVersion), EndedAtUtc = now, EndedBy = actor };
        d.UserColorPreferenceEvents.Add(new UserStructureColorPreferenceEvent(Guid.NewGuid(), p.PreferenceId, StructureColorPreferenceEventKind.Ended, actor, op, now, p.PaletteToken, p.PaletteVersion, p.PaletteContentHash, null, null, null));
    }

    /// <summary>
    /// With no history the result is 1. With an active row at v, the new row gets v+2 because `End`
    /// moves the old row to v+1. With no active row, the ended latest row w gives w+1. For example,
    /// old 3 becomes ended 4 and new 5, and a later save after a reset of 5 (ended 6) gives 7.
    /// </summary>
    private static EntityVersion NextNewVersion(UserStructureColorPreference? old, UserStructureColorPreference? latest)
    {
        if (old is null && latest is null) return new EntityVersion(1);
        // With no active row, the latest row must be ended; an un-ended latest that `Active` did
        // not return breaks the chain.
        if (old is null && latest?.EndedAtUtc is null) throw new PreferenceException("PreferenceTimelineInvalid", "activeでない最新表示色履歴が終了していません。");
        try { return new EntityVersion(old is null ? checked(latest!.EntityVersion.Value + 1L) : checked(old.EntityVersion.Value + 2L)); }
        catch (OverflowException) { throw new PreferenceException("PreferenceVersionOverflow", "表示色設定のversion上限を超えました。"); }
    }

    private static StoredOperationReceipt? FindReceipt(PmMasterAuthorityDocument d, CommandContext c, string command, OperationId operationId) => d.OperationReceipts.SingleOrDefault(x => x.TenantId == c.Session.Tenant.Value && x.ActorUserId == c.Session.User.Value && x.CommandCode == command && x.OperationId == operationId.Value);
    /// <summary>
    /// Fields are hashed in a fixed order, with GUIDs in D format and numbers in invariant culture
    /// so the hash does not vary with locale. A missing preference version is encoded as null,
    /// which no number produces.
    /// </summary>
    private static string SaveFingerprint(CommandContext c, SaveStructureColorPreferenceRequest r) => Fingerprint(SaveCommand, c.Session.Tenant.Value.ToString("D"), c.Session.User.Value.ToString("D"), r.AuthorizationProject.Project.Value.ToString("D"), r.Scope.ToString(), r.Target.Kind.ToString(), r.Target.TargetId.ToString("D"), r.PaletteToken, r.ExpectedPaletteVersion, r.ExpectedPaletteContentHash, r.ExpectedAuthorityVersion.Value.ToString(CultureInfo.InvariantCulture), r.ExpectedPreferenceVersion?.Value.ToString(CultureInfo.InvariantCulture) ?? "null");
    private static string ResetFingerprint(CommandContext c, ResetStructureColorPreferenceRequest r) => Fingerprint(ResetCommand, c.Session.Tenant.Value.ToString("D"), c.Session.User.Value.ToString("D"), r.AuthorizationProject.Project.Value.ToString("D"), r.Scope.ToString(), r.Target.Kind.ToString(), r.Target.TargetId.ToString("D"), r.ExpectedAuthorityVersion.Value.ToString(CultureInfo.InvariantCulture), r.ExpectedPreferenceVersion!.Value.ToString(CultureInfo.InvariantCulture));
    /// <summary>
    /// Each field is prefixed with its length, so ("ab","c") gives "2:ab1:c" and ("a","bc") gives
    /// "1:a2:bc" and they cannot collide. The concatenation is SHA-256 hashed over UTF-8 and
    /// returned as uppercase hex.
    /// </summary>
    private static string Fingerprint(params string[] fields) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Concat(fields.Select(x => $"{x.Length.ToString(CultureInfo.InvariantCulture)}:{x}")))));
    /// <summary>
    /// True marks the document for commit; the returned version is the post-increment
    /// `AuthorityVersion`.
    /// </summary>
    private static AuthorityMutation<ServiceResult<UserStructureColorPreferenceView>> Commit(PmMasterAuthorityDocument d, UserStructureColorPreferenceView v) => new(true, d, new ServiceSucceeded<UserStructureColorPreferenceView>(v, new EntityVersion(d.AuthorityVersion)));
    /// <summary>
    /// Permission denial is reported through the same validation-failure shape as input errors,
    /// distinguished only by the PermissionDenied code.
    /// </summary>
    private static ServiceResult<UserStructureColorPreferenceView> Deny() => Invalid("PermissionDenied", "このProjectの表示色を変更できません。");
    private static ServiceResult<UserStructureColorPreferenceView> Invalid(string c, string m) => new ServiceValidationFailed<UserStructureColorPreferenceView>(new ServiceFailure(c, m));
    /// <summary>
    /// False leaves the document uncommitted while still carrying a result, which is how replays,
    /// conflicts and palette rejections are returned.
    /// </summary>
    private static AuthorityMutation<ServiceResult<UserStructureColorPreferenceView>> No(ServiceResult<UserStructureColorPreferenceView> r, PmMasterAuthorityDocument d) => new(false, d, r);

    /// <summary>
    /// Carries a machine-readable code apart from the message. Being private, it is thrown and
    /// caught only inside this class.
    /// </summary>
    private sealed class PreferenceException : Exception { public PreferenceException(string code, string message) : base(message) => Code = code; public string Code { get; } }
}
