/*
 * Records evidence that a legacy migration execution was prepared for one project, and reports
 * every outcome as a typed result instead of throwing. ExecuteAsync checks the session, the tenant
 * scope and the Project.Read capability, then runs the preparation and checks that the prepared
 * candidate belongs to the caller. It then writes the canonical evidence under an idempotency key
 * and reads it back. The write must come first, because the read uses the evidence id the write
 * returns. The private helpers turn each failure into a blocked, conflict, unavailable or
 * cancelled result.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ProgressBoard.Core.Session;

namespace ProgressBoard.Application.Migration
{
    public sealed class LegacyMigrationPreparationEvidenceService
    {
        /// <summary>
        /// Part of every idempotency key, so changing this value gives keys that no longer match
        /// evidence already stored.
        /// </summary>
        private const string Command = "Migration.PrepareEvidence";
        private readonly ICapabilityAuthorizer _authorizer;
        private readonly ILegacyMigrationPreparationEvidenceStore _store;
        public LegacyMigrationPreparationEvidenceService(
            ICapabilityAuthorizer authorizer,
            ILegacyMigrationPreparationEvidenceStore store)
        {
            _authorizer = authorizer ?? throw new ArgumentNullException(nameof(authorizer));
            _store = store ?? throw new ArgumentNullException(nameof(store));
        }
        public async Task<LegacyMigrationPreparationEvidenceResult> ExecuteAsync(
            LegacyMigrationPreparationEvidenceRequest request,
            CancellationToken cancellationToken)
        {
            // A token cancelled before any work gives a Cancelled result and touches neither the
            // authorizer nor the store.
            if (cancellationToken.IsCancellationRequested) return Cancel();
            if (request == null ||
                request.Session == null ||
                !request.Session.IsUsable)
            {
                // A null request, a missing session and an unusable session all give this one
                // code.
                return Block("MIGRATION_EVIDENCE_SESSION_NOT_ACTIVE");
            }
            // The scope is checked against the session's tenant before authorization, so a request
            // for another tenant's project is blocked without calling the authorizer.
            if (!request.ProjectScope.IsComplete ||
                request.Session.Tenant != request.ProjectScope.Tenant)
            {
                return Block("MIGRATION_EVIDENCE_SCOPE_INVALID");
            }
            var authority = _authorizer.Authorize(
                request.Session,
                request.ProjectScope,
                "Project.Read");
            if (!authority.Allowed)
                return Block("MIGRATION_EVIDENCE_PROJECT_READ_DENIED");
            if (request.PreparationRequest == null)
                return Block("MIGRATION_EVIDENCE_INPUT_REQUIRED");

            // A new preparation service is created on each call, and its result is not awaited; it
            // gets the same cancellation token.
            var prepared = new LegacyMigrationExecutionPreparationService()
                .Prepare(request.PreparationRequest, cancellationToken);
            if (prepared is LegacyMigrationExecutionPreparationCancelled)
                return Cancel();
            if (prepared is LegacyMigrationExecutionPreparationConflict conflict)
                return Conflict(conflict.Code);
            if (prepared is LegacyMigrationExecutionPreparationBlocked blocked)
                return Block(blocked.Code);
            // Any preparation result other than the four types checked here ends as a generic
            // block.
            if (!(prepared is LegacyMigrationExecutionPreparationReady ready))
                return Block("MIGRATION_EVIDENCE_PREPARATION_FAILED");

            var candidate = ready.Candidate;
            // The candidate must match the session's tenant and user, the requested project and
            // the audit event's operation id; any mismatch is a conflict, not a block.
            if (candidate.TenantId != request.Session.Tenant ||
                candidate.ProjectId != request.ProjectScope.Project ||
                candidate.ActorUserId != request.Session.User ||
                candidate.InvocationOperationId !=
                    request.PreparationRequest.AuditEvent.OperationId)
            {
                return Conflict("MIGRATION_EVIDENCE_AUTHORITY_CONFLICT");
            }
            if (!candidate.PlanOperationId.IsValid ||
                !candidate.InvocationOperationId.IsValid)
            {
                return Block("MIGRATION_EVIDENCE_OPERATION_INVALID");
            }
            // If the same user retries the same invocation in the same tenant, the key is the
            // same, which is how the store can report Replayed.
            var key = new LegacyMigrationPreparationEvidenceIdempotencyKey(
                request.Session.Tenant,
                request.Session.User,
                Command,
                candidate.InvocationOperationId);
            var evidence = LegacyMigrationPreparationEvidenceCanonical.Create(
                ready,
                request.PreparationRequest.SourceEnvelope);
            try
            {
                var put = await _store.PutAsync(
                    key,
                    evidence,
                    cancellationToken).ConfigureAwait(false);
                // The order of these checks matters: a Committed outcome with no stored evidence
                // is a conflict, and any outcome other than Committed or Replayed counts as
                // unavailable.
                if (put.Outcome ==
                    LegacyMigrationPreparationEvidenceStoreOutcome.Unavailable)
                {
                    return Unavailable();
                }
                if (put.Outcome ==
                        LegacyMigrationPreparationEvidenceStoreOutcome.Conflict ||
                    put.StoredEvidence == null)
                {
                    return Conflict("MIGRATION_EVIDENCE_STORE_CONFLICT");
                }
                if (put.Outcome !=
                        LegacyMigrationPreparationEvidenceStoreOutcome.Committed &&
                    put.Outcome !=
                        LegacyMigrationPreparationEvidenceStoreOutcome.Replayed)
                {
                    return Unavailable();
                }
                // Evidence with no id cannot be read back, so it is treated as a readback
                // conflict.
                if (put.StoredEvidence.EvidenceId.IsNone)
                    return Conflict("MIGRATION_EVIDENCE_READBACK_CONFLICT");
                // The read-back is limited to the request's tenant and project, so evidence stored
                // elsewhere returns nothing and ends as a conflict.
                var stored = await _store.GetAsync(
                    put.StoredEvidence.EvidenceId,
                    request.Session.Tenant,
                    request.ProjectScope.Project,
                    cancellationToken).ConfigureAwait(false);
                // Both the copy returned by the write and the copy read back must match what was
                // written, and the two must also equal each other.
                if (stored == null ||
                    !LegacyMigrationPreparationEvidenceCanonical.IsStoredMatch(
                        evidence,
                        put.StoredEvidence) ||
                    !LegacyMigrationPreparationEvidenceCanonical.IsStoredMatch(
                        evidence,
                        stored) ||
                    !LegacyMigrationPreparationEvidenceCanonical
                        .StoredSnapshotsEqual(put.StoredEvidence, stored))
                {
                    return Conflict("MIGRATION_EVIDENCE_READBACK_CONFLICT");
                }
                // The receipt is built from the read-back copy, not from the result of the write.
                return Receipt(stored);
            }
            catch (OperationCanceledException)
            {
                return Cancel();
            }
            catch (Exception)
            {
                // Any other exception inside the try, including one from the match checks, is
                // reported as an unavailable store.
                return Unavailable();
            }
        }
        /// <summary>
        /// Copies the stored evidence into the result: the id becomes a string, the entity version
        /// is unwrapped to its Value, and all inventory counts pass through.
        /// </summary>
        private static LegacyMigrationPreparationEvidenceReady Receipt(
            LegacyMigrationPreparationEvidence evidence)
        {
            return new LegacyMigrationPreparationEvidenceReady(
                evidence.EvidenceId.ToString(),
                evidence.EvidenceFingerprint,
                evidence.SchemaVersion,
                evidence.EntityVersion.Value,
                evidence.MigrationRunId,
                evidence.PlanOperationId,
                evidence.InvocationOperationId,
                evidence.InventoryTotalCount,
                evidence.InventoryMappedCount,
                evidence.InventoryExplicitlyExcludedCount,
                evidence.InventoryQuarantinedCount,
                evidence.InventoryUnknownCount,
                evidence.IsCompleteMigration);
        }
        /// <summary>
        /// Keeps the caller's code and adds one fixed message, the same for every block.
        /// </summary>
        private static LegacyMigrationPreparationEvidenceBlocked Block(string code)
        {
            return new LegacyMigrationPreparationEvidenceBlocked(
                code,
                "移行実行準備の証拠を保存できません。");
        }
        /// <summary>
        /// Same shape as Block, with its own fixed message for every conflict.
        /// </summary>
        private static LegacyMigrationPreparationEvidenceConflict Conflict(string code)
        {
            return new LegacyMigrationPreparationEvidenceConflict(
                code,
                "移行実行準備の証拠が一致しません。");
        }
        /// <summary>
        /// Unlike Block and Conflict, takes no code: every unavailable result has the same code and
        /// message.
        /// </summary>
        private static LegacyMigrationPreparationEvidenceUnavailable Unavailable()
        {
            return new LegacyMigrationPreparationEvidenceUnavailable(
                "MIGRATION_EVIDENCE_STORE_UNAVAILABLE",
                "移行実行準備の証拠storeを利用できません。");
        }
        private static LegacyMigrationPreparationEvidenceCancelled Cancel()
        {
            return new LegacyMigrationPreparationEvidenceCancelled(
                "MIGRATION_EVIDENCE_CANCELLED",
                "移行実行準備の証拠保存を取り消しました。");
        }
    }
}
