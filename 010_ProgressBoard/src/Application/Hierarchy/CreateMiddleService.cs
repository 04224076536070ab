/*
 * Creates a middle-level hierarchy entry under a major parent and reports every outcome as a
 * result record. Nearly every failure from a collaborator is caught and turned into one of these
 * records; cancellation while reading the parent is reported as cancelled. ExecuteAsync runs its
 * steps in a fixed order: request shape checks, capability authorization, reading the parent
 * receipt, looking up an earlier store receipt for replay, validating parent and master against
 * the expected versions, the count limit, ID reservation, building the aggregate and the atomic
 * store. One reservation key, which carries the intent fingerprint, is shared by the lookup, the
 * reservation and the store. Exact decides whether a store receipt shows precisely the single-row
 * create the request implies.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using ProgressBoard.Core.Identity;
using ProgressBoard.Core.Session;
using ProgressBoard.Domain.Common;
using ProgressBoard.Domain.Hierarchy;
using ProgressBoard.Domain.Master;

namespace ProgressBoard.Application.Hierarchy;

/// <summary>
/// Each code string is fixed, either by the factory helpers at the end of the class or by inline
/// literals in ExecuteAsync; the outcome-unknown record also carries the request's operation ID.
/// </summary>
public sealed record CreateMiddleInvalid(string Code) : CreateMiddleResult;
public sealed record CreateMiddleConflict(string Code) : CreateMiddleResult;
public sealed record CreateMiddleLimitExceeded(string Code) : CreateMiddleResult;
public sealed record CreateMiddleUnavailable(string Code) : CreateMiddleResult;
public sealed record CreateMiddleOutcomeUnknown(string Code, OperationId OperationId) : CreateMiddleResult;
public sealed record CreateMiddleCancelled(string Code) : CreateMiddleResult;

public sealed class CreateMiddleService
{
    private readonly ICapabilityAuthorizer auth;
    private readonly IMiddleParentAuthoritySource source;
    private readonly IMiddleCreationAuthorityVerifier verifier;
    private readonly IMiddleIdReservationStore ids;
    private readonly IMiddleAtomicRepository repo;
    private readonly HierarchyLimitPolicy limits;
    private readonly Func<DateTimeOffset> clock;

    public CreateMiddleService(ICapabilityAuthorizer auth, IMiddleParentAuthoritySource source,
        IMiddleCreationAuthorityVerifier verifier, IMiddleIdReservationStore ids,
        IMiddleAtomicRepository repo, HierarchyLimitPolicy? limits = null, Func<DateTimeOffset>? clock = null)
    {
        this.auth = auth; this.source = source; this.verifier = verifier; this.ids = ids;
        // With no policy given, a default HierarchyLimitPolicy is built, and with no clock given,
        // the clock falls back to UtcNow.
        this.repo = repo; this.limits = limits ?? new HierarchyLimitPolicy();
        this.clock = clock ?? (() => DateTimeOffset.UtcNow);
    }

    public async Task<CreateMiddleResult> ExecuteAsync(CreateMiddleRequest q, CancellationToken ct)
    {
        // Cancellation is checked before any call and again after the parent read, so no
        // reservation or write begins once the token has fired.
        if (ct.IsCancellationRequested) return new CreateMiddleCancelled("MIDDLE_CANCELLED");
        // Any malformed or mismatched request is reported as denied, the same as a refused
        // authorization. That covers an unusable session, an incomplete scope, a tenant mismatch,
        // a project that differs from the scope resource, a missing major ID or an invalid
        // operation ID.
        if (q is null || q.Session is null || !q.Session.IsUsable || !q.ProjectScope.IsComplete
            || q.Session.Tenant != q.ProjectScope.Tenant || q.ProjectScope.Project != q.ProjectScope.Resource
            || q.MajorId.IsNone || !q.OperationId.IsValid) return Deny();
        AuthorizationDecision d;
        // An authorizer exception becomes Unavailable rather than Denied, so a failing authorizer
        // is not reported as a refusal.
        try { d = auth.Authorize(q.Session, q.ProjectScope, "Middle.Create"); }
        catch { return Unavailable(); }
        if (!d.Allowed) return Deny();
        MiddleParentAuthorityReceipt? parent;
        // A null parent is not rejected here; the replay guard and the validation block both
        // handle it.
        try { parent = await source.ReadAsync(q.Session.Tenant, q.ProjectScope.Project, q.MajorId, ct); }
        catch (OperationCanceledException) { return new CreateMiddleCancelled("MIDDLE_CANCELLED"); }
        catch { return Unavailable(); }
        if (ct.IsCancellationRequested) return new CreateMiddleCancelled("MIDDLE_CANCELLED");
        // This single instant is handed to both verifier checks, so the parent and the master are
        // judged at the same moment.
        var now = clock();
        var intent = Intent(q);
        var key = new MiddleIdReservationKey(q.Session.Tenant, q.Session.User, "Middle.Create", q.OperationId, intent);
        // A create already stored under this operation ID is what advanced the parent's versions, so
        // it is looked up before they are compared and replayed from its receipt, judged against the
        // versions the request expected.
        CreateMiddleStoreReceipt? done;
        try { done = await repo.FindAsync(key, ct); } catch { return Unavailable(); }
        // Suppose the request expected major version 4 and the stored create moved it to 5. The
        // parent read above then shows 5, so the expected versions and the receipt's previous
        // count are put in its place before Exact runs. The palette values come from the request's
        // master.
        if (done is not null && parent is not null && q.SelectedMaster is not null) return done.IntentFingerprint != intent ? Conflict()
            : Exact(done, q, parent with { MajorVersion = q.ExpectedMajorVersion, ActiveMiddleCount = done.PreviousCount,
                MiddleCountVersion = q.ExpectedMiddleCountVersion }, done.MiddleId, intent) ? new CreateMiddleReady(done.MiddleId,
                done.DisplayOrder, done.MiddleVersion, q.SelectedMaster.DefaultPaletteToken, q.SelectedMaster.PaletteVersion)
            : Unknown(q.OperationId);
        try
        {
            // Any exception thrown during these checks is reported as invalid, the same as a
            // failed check.
            if (parent is null || q.SelectedMaster is null || !verifier.Verify(parent, q.Session.Tenant,
                q.ProjectScope.Project, q.MajorId, now) || !parent.IsActive || !parent.CanRead
                || !parent.CanWrite || parent.MajorVersion != q.ExpectedMajorVersion
                || parent.MiddleCountVersion != q.ExpectedMiddleCountVersion || !verifier.Verify(
                q.SelectedMaster, q.Session.Tenant, now) || !q.SelectedMaster.IsPublished
                || !q.SelectedMaster.IsEnabled || string.IsNullOrWhiteSpace(q.SelectedMaster.DefaultPaletteToken)
                || string.IsNullOrWhiteSpace(q.SelectedMaster.PaletteVersion)) return Invalid();
        }
        catch { return Invalid(); }
        // ResultingCount later becomes the new entry's display order. Any limit failure other than
        // exceeding the limit is reported as a conflict.
        var eval = limits.Evaluate(new HierarchyCountSnapshot(HierarchyResourceKind.Middle,
            parent.ActiveMiddleCount, parent.MiddleCountVersion), HierarchyMutationKind.Create,
            q.ExpectedMiddleCountVersion);
        if (!eval.IsAllowed) return eval.FailureCode == HierarchyLimitFailureCode.HierarchyLimitExceeded
            ? new CreateMiddleLimitExceeded("MIDDLE_LIMIT") : Conflict();
        MiddleIdReservation r;
        // If the key was already reserved with different content, the fingerprint differs and the
        // request is reported as a conflict.
        try { r = await ids.ReserveAsync(key, ct); } catch { return Unavailable(); }
        if (r.Outcome == MiddleIdReservationOutcome.Conflict || r.MiddleId.IsNone ||
            r.IntentFingerprint != intent) return Conflict();
        MiddleAggregate middle;
        // The creation time comes from the reservation rather than the clock. A constructor
        // exception is reported as invalid.
        try { middle = new MiddleAggregate(q.Session.Tenant, q.ProjectScope.Project, q.MajorId, r.MiddleId, q.Name,
            eval.ResultingCount, q.SelectedMaster.MasterDefinitionId, q.SelectedMaster.MasterVersion,
            q.SelectedMaster.DefaultPaletteToken, q.SelectedMaster.PaletteVersion, q.Session.User,
            r.CreatedAtUtc, q.OperationId); }
        catch { return Invalid(); }
        CreateMiddleStoreReceipt s;
        // A store exception is reported as outcome unknown rather than unavailable, because the
        // write has already been attempted by this point.
        try { s = await repo.CreateAsync(key, middle, parent, ct); }
        catch { return Unknown(q.OperationId); }
        if (s.Outcome == CreateMiddleStoreOutcome.Conflict) return Conflict();
        if (s.Outcome == CreateMiddleStoreOutcome.LimitExceeded) return new CreateMiddleLimitExceeded("MIDDLE_LIMIT");
        if (s.Outcome == CreateMiddleStoreOutcome.Unavailable) return Unavailable();
        // Here the palette values come from the built aggregate, not from the receipt.
        return Exact(s, q, parent, middle.MiddleId, intent)
            ? new CreateMiddleReady(s.MiddleId, s.DisplayOrder, s.MiddleVersion, middle.DefaultPaletteToken,
                middle.DefaultPaletteVersion) : Unknown(q.OperationId);
    }

    /// <summary>
    /// Take a parent with 3 active middles and count version 7. The receipt must then show a count
    /// of 3 to 4, count version 7 to 8, display order 4, a major version one higher and middle
    /// version 1. It must also show one row, one event and one parent update, with zero assignment,
    /// task, external-order and color-preference rows.
    /// </summary>
    private static bool Exact(CreateMiddleStoreReceipt r, CreateMiddleRequest q, MiddleParentAuthorityReceipt p,
        ResourceId middle, string i) => r.Outcome is CreateMiddleStoreOutcome.Committed or CreateMiddleStoreOutcome.Replayed
        && r.TenantId == q.Session.Tenant && r.ProjectId == q.ProjectScope.Project && r.MajorId == q.MajorId
        && r.MiddleId == middle && r.PreviousMajorVersion == p.MajorVersion
        && r.NewMajorVersion.Value == p.MajorVersion.Value + 1 && r.PreviousCount == p.ActiveMiddleCount
        && r.NewCount == p.ActiveMiddleCount + 1 && r.PreviousCountVersion == p.MiddleCountVersion
        && r.NewCountVersion.Value == p.MiddleCountVersion.Value + 1
        && r.DisplayOrder == p.ActiveMiddleCount + 1 && r.MiddleVersion.Value == 1
        && r.OperationId == q.OperationId && r.IntentFingerprint == i && r.MiddleRows == 1
        && r.MiddleEvents == 1 && r.ParentUpdateCount == 1 && r.AssignmentRows == 0
        && r.TaskRows == 0 && r.ExternalOrderRows == 0 && r.UserColorPreferences == 0;

    /// <summary>
    /// Hashes the whole request, so the same operation ID with a changed name, version or template
    /// yields a different fingerprint. The parent's own fingerprint is left out, because the create
    /// itself changes it before a retry reads it again.
    /// </summary>
    private static string Intent(CreateMiddleRequest q) =>
        Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new
        { Schema = "brilevio/middle-create/v1", Tenant = q.Session.Tenant.ToString(),
          Project = q.ProjectScope.Project.ToString(), Major = q.MajorId.ToString(),
          Actor = q.Session.User.ToString(), Operation = q.OperationId.ToString(),
          Name = q.Name, ExpectedMajorVersion = q.ExpectedMajorVersion.Value,
          ExpectedMiddleCountVersion = q.ExpectedMiddleCountVersion.Value, Master = q.SelectedMaster })));
    /// <summary>
    /// These helpers pin the code string for each result kind.
    /// </summary>
    private static CreateMiddleDenied Deny() => new("MIDDLE_DENIED");
    private static CreateMiddleInvalid Invalid() => new("MIDDLE_INVALID");
    private static CreateMiddleConflict Conflict() => new("MIDDLE_CONFLICT");
    private static CreateMiddleUnavailable Unavailable() => new("MIDDLE_UNAVAILABLE");
    private static CreateMiddleOutcomeUnknown Unknown(OperationId op) => new("MIDDLE_OUTCOME_UNKNOWN", op);
}
