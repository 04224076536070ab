/*
 * Checks whether a legacy hierarchy commit whose outcome was left unknown actually landed, and
 * returns one of several result records for it. ReconcileAsync first rejects cancellation, a bad
 * session or scope, and missing permissions. It then validates the outcome-unknown token against
 * the session's tenant and project and reads the stored commit status. The status kind decides the
 * result: unavailable, conflict, still in progress, safe to retry with the same operation, or
 * committed. A committed result is accepted only when the token, the persisted evidence and the
 * store receipt all agree exactly.
 */
using ProgressBoard.Core.Session;

namespace ProgressBoard.Application.Migration;

public sealed class LegacyHierarchyCommitReconciliationService
{
    /// <summary>
    /// Checked after the generic "Project.Write" capability, so a caller needs both grants to
    /// reconcile.
    /// </summary>
    internal const string ReconcileCapability="Migration.Reconcile";
    private readonly ICapabilityAuthorizer _authorizer;
    private readonly ILegacyHierarchyCommitStatusReader _reader;
    public LegacyHierarchyCommitReconciliationService(ICapabilityAuthorizer authorizer,ILegacyHierarchyCommitStatusReader reader)
    {
        _authorizer=authorizer??throw new ArgumentNullException(nameof(authorizer));
        _reader=reader??throw new ArgumentNullException(nameof(reader));
    }
    public async Task<LegacyHierarchyCommitReconciliationResult> ReconcileAsync(LegacyHierarchyCommitReconciliationRequest request,CancellationToken cancellationToken)
    {
        // Cancellation is tested before any validation, so an already cancelled call never touches
        // the authorizer or the reader.
        if(cancellationToken.IsCancellationRequested)return Cancel();
        // The session and the project scope must belong to the same tenant; a null request or
        // session is reported as a scope conflict, not thrown.
        if(request is null||request.Session is null||!request.Session.IsUsable||!request.ProjectScope.IsComplete||request.Session.Tenant!=request.ProjectScope.Tenant)return Conflict("MIGRATION_HIERARCHY_RECONCILE_SCOPE_INVALID");
        if(!_authorizer.Authorize(request.Session,request.ProjectScope,"Project.Write").Allowed)return Conflict("MIGRATION_HIERARCHY_RECONCILE_WRITE_DENIED");
        if(!_authorizer.Authorize(request.Session,request.ProjectScope,ReconcileCapability).Allowed)return Conflict("MIGRATION_HIERARCHY_RECONCILE_CAPABILITY_DENIED");
        var token=request.Token;
        // The token is checked only after both authorizations pass, so unauthorized callers learn
        // nothing about whether their token was well formed.
        if(!TokenValid(token,request.Session.Tenant,request.ProjectScope.Project))return Conflict("MIGRATION_HIERARCHY_RECONCILE_TOKEN_INVALID");
        // Inside this block an OperationCanceledException becomes Cancel and any other exception
        // becomes Unavailable, so reader failures are never thrown to the caller.
        try
        {
            var status=await _reader.ReadAsync(token,cancellationToken).ConfigureAwait(false);
            // The version check runs before the kind checks, so even an Unavailable status with
            // version 0 is reported as invalid.
            if(status is null||status.StatusVersion.Value<=0)return Conflict("MIGRATION_HIERARCHY_RECONCILE_STATUS_INVALID");
            if(status.Kind==LegacyHierarchyCommitStatusKind.Unavailable)return Unavailable();
            if(status.Kind==LegacyHierarchyCommitStatusKind.Conflict)return Conflict("MIGRATION_HIERARCHY_RECONCILE_STATUS_CONFLICT");
            if(status.Kind==LegacyHierarchyCommitStatusKind.InProgress)
            {
                // An in-progress status must carry a live claim with a non-empty id and a positive
                // lease epoch; the lease owner and expiry are returned so the caller can wait.
                if(!status.ClaimExists||status.ClaimId==Guid.Empty||status.LeaseEpoch<=0)return Conflict("MIGRATION_HIERARCHY_RECONCILE_CLAIM_INVALID");
                return new LegacyHierarchyCommitInProgress(status.StatusVersion,status.LeaseOwner,status.LeaseUntil);
            }
            if(status.Kind==LegacyHierarchyCommitStatusKind.NotCommittedConfirmed)
            {
                // A retry is allowed only with no claim, no active transaction, and the current
                // project, hierarchy and ledger versions still equal to the token's expectations;
                // e.g. expected hierarchy version 4 against current 5 makes the retry unsafe.
                if(status.ClaimExists||status.ClaimId!=Guid.Empty||!status.NoActiveTransactionConfirmed||status.CurrentProjectVersion!=token.ExpectedProjectVersion||status.CurrentHierarchyVersion!=token.ExpectedHierarchyVersion||status.CurrentMigrationLedgerVersion!=token.ExpectedMigrationLedgerVersion)return Conflict("MIGRATION_HIERARCHY_RECONCILE_RETRY_UNSAFE");
                // The retry reuses the token's execution operation id, so the repeated commit
                // keeps the same operation identity.
                return new LegacyHierarchyCommitRetrySameOperation(token.ExecutionOperationId,status.StatusVersion);
            }
            // Any other kind, or a Committed status missing its receipt or evidence or failing
            // either exact match, falls through to COMMIT_MISMATCH.
            if(status.Kind==LegacyHierarchyCommitStatusKind.Committed&&status.CommitReceipt is not null&&status.PersistedEvidence is not null&&TokenExact(token,status.PersistedEvidence)&&ReceiptExact(status.CommitReceipt,status.PersistedEvidence))
                return new LegacyHierarchyCommitReconciled(new LegacyHierarchyAtomicCommitReceipt(status.CommitReceipt.CommitId,status.CommitReceipt.CommitVersion.Value,status.CommitReceipt.CommitFingerprint,token.ExecutionOperationId,status.CommitReceipt.NewProjectVersion.Value,status.CommitReceipt.NewHierarchyVersion.Value,status.CommitReceipt.NewMigrationLedgerVersion.Value,status.CommitReceipt.ProjectRowCount,status.CommitReceipt.MajorRowCount,status.CommitReceipt.MiddleRowCount,status.CommitReceipt.TaskRowCount),token.OriginalExecutorUserId,request.Session.User);
            return Conflict("MIGRATION_HIERARCHY_RECONCILE_COMMIT_MISMATCH");
        }
        catch(OperationCanceledException){return Cancel();}
        catch(Exception){return Unavailable();}
    }
    /// <summary>
    /// Structural check of the token: the evidence version must be positive, stored versions and
    /// counts non-negative, and the project row count exactly 1.
    /// </summary>
    private static bool TokenValid(LegacyHierarchyAtomicOutcomeUnknownToken? t,ProgressBoard.Core.Identity.TenantId tenant,ProgressBoard.Core.Identity.ResourceId project)
        =>t is not null&&t.TenantId==tenant&&t.ProjectId==project&&!t.OriginalExecutorUserId.IsNone&&t.ExecutionOperationId.IsValid&&!t.EvidenceId.IsNone&&t.EvidenceVersion.Value>0&&!string.IsNullOrWhiteSpace(t.MigrationRunId)&&Hex(t.CommitFingerprint)&&Hex(t.BaseAuthorityFingerprint)&&Hex(t.CombinedBindingFingerprint)&&!string.IsNullOrWhiteSpace(t.PolicyVersion)&&Hex(t.PolicyHash)&&Hex(t.GraphFingerprint)&&t.ExpectedProjectVersion.Value>=0&&t.ExpectedHierarchyVersion.Value>=0&&t.ExpectedMigrationLedgerVersion.Value>=0&&t.ProjectRowCount==1&&t.MajorRowCount>=0&&t.MiddleRowCount>=0&&t.TaskRowCount>=0&&t.MaterializedValueCount>=0;
    /// <summary>
    /// Accepts exactly 64 characters of digits and uppercase A to F only, so a lowercase
    /// fingerprint fails.
    /// </summary>
    private static bool Hex(string?value)=>value is{Length:64}&&value.All(c=>c is>='0'and<='9'or>='A'and<='F');
    /// <summary>
    /// The token's identity, fingerprint, policy, expected-version and row-count fields must all
    /// equal the persisted evidence.
    /// </summary>
    private static bool TokenExact(LegacyHierarchyAtomicOutcomeUnknownToken t,LegacyHierarchyPersistedCommitEvidence p)
        =>t.TenantId==p.TenantId&&t.ProjectId==p.ProjectId&&t.OriginalExecutorUserId==p.OriginalExecutorUserId&&t.ExecutionOperationId==p.ExecutionOperationId&&t.EvidenceId==p.EvidenceId&&t.EvidenceVersion==p.EvidenceVersion&&t.MigrationRunId==p.MigrationRunId&&t.CommitFingerprint==p.CommitFingerprint&&t.BaseAuthorityFingerprint==p.BaseAuthorityFingerprint&&t.CombinedBindingFingerprint==p.CombinedBindingFingerprint&&t.PolicyVersion==p.PolicyVersion&&t.PolicyHash==p.PolicyHash&&t.GraphFingerprint==p.GraphFingerprint&&t.ExpectedProjectVersion==p.ExpectedProjectVersion&&t.ExpectedHierarchyVersion==p.ExpectedHierarchyVersion&&t.ExpectedMigrationLedgerVersion==p.ExpectedMigrationLedgerVersion&&t.ProjectRowCount==p.ProjectRowCount&&t.MajorRowCount==p.MajorRowCount&&t.MiddleRowCount==p.MiddleRowCount&&t.TaskRowCount==p.TaskRowCount&&t.MaterializedValueCount==p.MaterializedValueCount;
    /// <summary>
    /// Each version must advance by exactly one: with expected project version 7 the receipt needs
    /// previous 7 and new 8; exactly one audit event and one outbox event are required.
    /// </summary>
    private static bool ReceiptExact(LegacyHierarchyAtomicStoreReceipt r,LegacyHierarchyPersistedCommitEvidence p)
        =>r.CommitId!=Guid.Empty&&r.CommitVersion.Value>0&&r.TenantId==p.TenantId&&r.ProjectId==p.ProjectId&&r.ExecutionOperationId==p.ExecutionOperationId&&r.CommitFingerprint==p.CommitFingerprint&&r.ProjectRowCount==p.ProjectRowCount&&r.MajorRowCount==p.MajorRowCount&&r.MiddleRowCount==p.MiddleRowCount&&r.TaskRowCount==p.TaskRowCount&&r.PreviousProjectVersion==p.ExpectedProjectVersion&&r.NewProjectVersion.Value==p.ExpectedProjectVersion.Value+1&&r.PreviousHierarchyVersion==p.ExpectedHierarchyVersion&&r.NewHierarchyVersion.Value==p.ExpectedHierarchyVersion.Value+1&&r.PreviousMigrationLedgerVersion==p.ExpectedMigrationLedgerVersion&&r.NewMigrationLedgerVersion.Value==p.ExpectedMigrationLedgerVersion.Value+1&&r.AuditEventCount==1&&r.OutboxEventCount==1;
    /// <summary>
    /// All conflicts share one fixed safe message and differ only in their code.
    /// </summary>
    private static LegacyHierarchyCommitReconciliationConflict Conflict(string c)=>new(c,"階層commit結果を安全に確定できません。");
    private static LegacyHierarchyCommitReconciliationUnavailable Unavailable()=>new("MIGRATION_HIERARCHY_RECONCILE_UNAVAILABLE","階層commit statusを確認できません。");
    private static LegacyHierarchyCommitReconciliationCancelled Cancel()=>new("MIGRATION_HIERARCHY_RECONCILE_CANCELLED","階層commit照合を取り消しました。");
}
