/*
 * Decides whether a legacy migration run may start. It checks the caller's session, project scope,
 * write permission and inputs. It then loads the stored preparation evidence, verifies that the
 * evidence belongs to this request and is intact, rebuilds the source envelope from the supplied
 * board and settings JSON, and compares that envelope with what the evidence recorded. Success
 * yields a Ready result wrapping an authorized candidate; any failure is returned as a Blocked,
 * Conflict, Cancelled or Unavailable result instead of being thrown. Cancellation is checked again
 * between the stages.
 */
using System.Security.Cryptography;
using ProgressBoard.Core.Session;
using ProgressBoard.Domain.Migration;

namespace ProgressBoard.Application.Migration;

public sealed class LegacyMigrationExecutionEvidenceGateService
{
    private readonly ICapabilityAuthorizer _authorizer;
    private readonly ILegacyMigrationPreparationEvidenceStore _store;

    public LegacyMigrationExecutionEvidenceGateService(ICapabilityAuthorizer authorizer, ILegacyMigrationPreparationEvidenceStore store)
    {
        _authorizer = authorizer ?? throw new ArgumentNullException(nameof(authorizer));
        _store = store ?? throw new ArgumentNullException(nameof(store));
    }

    public async Task<LegacyMigrationExecutionEvidenceGateResult> ExecuteAsync(LegacyMigrationExecutionEvidenceGateRequest request, CancellationToken cancellationToken)
    {
        if (cancellationToken.IsCancellationRequested) return Cancel();
        // A null request, a missing session or an unusable session all map to the same code.
        if (request is null || request.Session is null || !request.Session.IsUsable) return Block("MIGRATION_EXECUTION_SESSION_NOT_ACTIVE");
        // The session tenant must equal the scope tenant, and this is checked before the
        // authorizer is called, so authorization is only ever asked about the caller's own tenant.
        if (!request.ProjectScope.IsComplete || request.Session.Tenant != request.ProjectScope.Tenant) return Block("MIGRATION_EXECUTION_SCOPE_INVALID");
        var authorization = _authorizer.Authorize(request.Session, request.ProjectScope, "Project.Write");
        if (!authorization.Allowed) return Block("MIGRATION_EXECUTION_PROJECT_WRITE_DENIED");
        if (cancellationToken.IsCancellationRequested) return Cancel();
        // Inputs are validated only after authorization, so an unauthorized caller gets the
        // write-denied code even when its inputs are empty; the evidence version must be at least
        // 1.
        if (request.EvidenceId.IsNone || request.ExpectedEvidenceVersion.Value <= 0 || !request.InvocationOperationId.IsValid || request.BoardJson is null || request.SettingsJson is null) return Block("MIGRATION_EXECUTION_INPUT_REQUIRED");
        try
        {
            var evidence = await _store.GetAsync(request.EvidenceId, request.Session.Tenant, request.ProjectScope.Project, cancellationToken).ConfigureAwait(false);
            if (cancellationToken.IsCancellationRequested) return Cancel();
            if (evidence is null) return Conflict("MIGRATION_EXECUTION_EVIDENCE_NOT_FOUND");
            // Every identifying field of the returned record is compared again rather than relying
            // on the lookup filters; a version that differs from the expected one also counts as a
            // conflict.
            if (evidence.EvidenceId != request.EvidenceId || evidence.EntityVersion != request.ExpectedEvidenceVersion || evidence.TenantId != request.Session.Tenant || evidence.ProjectId != request.ProjectScope.Project) return Conflict("MIGRATION_EXECUTION_EVIDENCE_SCOPE_CONFLICT");
            if (!LegacyMigrationPreparationEvidenceCanonical.Verify(evidence)) return Conflict("MIGRATION_EXECUTION_EVIDENCE_INVALID");
            if (!evidence.IsCompleteMigration) return Block("MIGRATION_EXECUTION_EVIDENCE_INCOMPLETE");
            // The new invocation id must differ from both operation ids already recorded in the
            // evidence.
            if (request.InvocationOperationId == evidence.PlanOperationId || request.InvocationOperationId == evidence.InvocationOperationId) return Block("MIGRATION_EXECUTION_OPERATION_ID_REUSED");
            // The cancelled envelope result becomes Cancel, and any result other than Ready
            // becomes a source-invalid conflict.
            var sourceResult = new LegacyProjectSourceEnvelope().Create(request.BoardJson, request.SettingsJson, request.Session.Tenant, request.ProjectScope.Project, cancellationToken);
            if (sourceResult is LegacyProjectSourceEnvelopeCancelled) return Cancel();
            if (sourceResult is not LegacyProjectSourceEnvelopeReady source) return Conflict("MIGRATION_EXECUTION_SOURCE_INVALID");
            if (source.TenantId != evidence.TenantId || source.ProjectId != evidence.ProjectId || source.SourceProjectFingerprint != evidence.SourceProjectFingerprint || source.InventoryManifestHash != evidence.InventoryManifestHash || source.RegistryVersion != evidence.BindingReceipt.RegistryVersion) return Conflict("MIGRATION_EXECUTION_SOURCE_CHANGED");
            if (!TokensEqual(source.Inventory.Entries, evidence.InventoryEntries)) return Conflict("MIGRATION_EXECUTION_INVENTORY_CHANGED");
            // The evidence lists are copied into read-only arrays and the binding receipt is
            // cloned with an empty with-expression, so the candidate holds its own snapshot; it
            // records both the actor stored in the evidence and the current session user.
            var candidate = new LegacyMigrationExecutionAuthorizedCandidate(evidence.EvidenceId, evidence.EntityVersion, evidence.TenantId, evidence.ProjectId, evidence.ActorUserId, request.Session.User, evidence.MigrationRunId, evidence.PlanOperationId, evidence.InvocationOperationId, request.InvocationOperationId, evidence.SourceProjectFingerprint, evidence.InventoryManifestHash, evidence.EvidenceFingerprint, evidence.MappingPolicyVersion, Array.AsReadOnly(evidence.Identities.ToArray()), Array.AsReadOnly(evidence.PlanEntries.ToArray()), Array.AsReadOnly(evidence.IdMappings.ToArray()), Array.AsReadOnly(evidence.Dispositions.ToArray()), evidence.BindingReceipt with { });
            return new LegacyMigrationExecutionEvidenceGateReady(candidate);
        }
        catch (OperationCanceledException) { return Cancel(); }
        catch (Exception) { return Unavailable(); }
    }

    /// <summary>
    /// Compares entries without regard to order: both lists are sorted by RootKind, then by Pointer
    /// and CanonicalValueHash ordinally, and then matched with SequenceEqual. For example, [A,B]
    /// equals [B,A], but [A,A] does not equal [A]. A null list or any null element yields false.
    /// </summary>
    private static bool TokensEqual(IReadOnlyList<LegacySourceTokenEntry> left, IReadOnlyList<LegacySourceTokenEntry> right)
    {
        if (left is null || right is null || left.Any(x => x is null) || right.Any(x => x is null)) return false;
        var l = left.OrderBy(x => x.RootKind).ThenBy(x => x.Pointer, StringComparer.Ordinal).ThenBy(x => x.CanonicalValueHash, StringComparer.Ordinal);
        var r = right.OrderBy(x => x.RootKind).ThenBy(x => x.Pointer, StringComparer.Ordinal).ThenBy(x => x.CanonicalValueHash, StringComparer.Ordinal);
        return l.SequenceEqual(r);
    }
    /// <summary>
    /// Each helper varies only the code; the message text is fixed per result kind.
    /// </summary>
    private static LegacyMigrationExecutionEvidenceGateBlocked Block(string code) => new(code, "移行実行を開始できません。");
    private static LegacyMigrationExecutionEvidenceGateConflict Conflict(string code) => new(code, "移行実行の証拠または移行元が一致しません。");
    private static LegacyMigrationExecutionEvidenceGateUnavailable Unavailable() => new("MIGRATION_EXECUTION_GATE_UNAVAILABLE", "移行実行の確認を完了できません。");
    private static LegacyMigrationExecutionEvidenceGateCancelled Cancel() => new("MIGRATION_EXECUTION_GATE_CANCELLED", "移行実行の確認を取り消しました。");
}
