/*
 * Settles whether a legacy migration commit whose outcome is unknown actually happened, and
 * returns a single typed result. ReconcileAsync checks cancellation, then the session and project
 * scope, then write permission, then the outcome token, before asking the reader for the stored
 * commit status. Each status kind maps to one outcome: unavailable, conflict, in progress, safe
 * retry with the same operation, or reconciled. Reconciled is returned only when the persisted
 * evidence matches the token field for field and the store receipt agrees with that evidence.
 * Cancellation raised by the reader yields Cancelled, and any other exception yields Unavailable.
 */
using ProgressBoard.Core.Session;
using ProgressBoard.Domain.Common;
using ProgressBoard.Domain.Migration;
using ProgressBoard.Domain.Tasks;
namespace ProgressBoard.Application.Migration;
public sealed class LegacyMigrationCommitReconciliationService(ICapabilityAuthorizer authorizer, ILegacyMigrationCommitStatusReader reader)
{ readonly ICapabilityAuthorizer _authorizer = authorizer ?? throw new ArgumentNullException(nameof(authorizer)); readonly ILegacyMigrationCommitStatusReader _reader = reader ?? throw new ArgumentNullException(nameof(reader));
  public async Task<LegacyMigrationCommitReconciliationResult> ReconcileAsync(LegacyMigrationCommitReconciliationRequest request, CancellationToken cancellationToken)
  { if (cancellationToken.IsCancellationRequested) return Cancel(); if (request is null||request.Session is null||!request.Session.IsUsable||!request.ProjectScope.IsComplete||request.Session.Tenant!=request.ProjectScope.Tenant) return Conflict("MIGRATION_RECONCILE_SCOPE_INVALID");
    if (!_authorizer.Authorize(request.Session,request.ProjectScope,"Project.Write").Allowed) return Conflict("MIGRATION_RECONCILE_WRITE_DENIED");
    // The token must belong to the session's tenant and the scoped project, with a valid operation
    // id, existing evidence at a positive version and a non-blank run id.
    var t=request.Token; if (t is null||t.TenantId!=request.Session.Tenant||t.ProjectId!=request.ProjectScope.Project||!t.ExecutionOperationId.IsValid||t.EvidenceId.IsNone||t.EvidenceVersion.Value<=0||string.IsNullOrWhiteSpace(t.MigrationRunId)) return Conflict("MIGRATION_RECONCILE_TOKEN_INVALID");
    // A null status or a status version of zero or below is rejected before its kind is inspected.
    try{var s=await _reader.ReadAsync(t,cancellationToken).ConfigureAwait(false); if (s is null||s.StatusVersion.Value<=0) return Conflict("MIGRATION_RECONCILE_STATUS_INVALID");
      if (s.Kind==LegacyMigrationCommitStatusKind.Unavailable) return Unavailable(); if (s.Kind==LegacyMigrationCommitStatusKind.Conflict) return Conflict("MIGRATION_RECONCILE_STATUS_CONFLICT");
      // Lease details are returned only for a claim that exists with a non-empty id and a positive
      // lease epoch.
      if (s.Kind==LegacyMigrationCommitStatusKind.InProgress) return s.ClaimExists&&s.ClaimId!=Guid.Empty&&s.LeaseEpoch>0 ? new LegacyMigrationCommitInProgress(s.StatusVersion,s.LeaseOwner,s.LeaseUntil) : Conflict("MIGRATION_RECONCILE_CLAIM_INVALID");
      // Retry is allowed only with no claim, a confirmed absence of any active transaction, and
      // all three current versions still equal to the token's expected ones; for example, project
      // version 8 against an expected 7 yields RETRY_UNSAFE.
      if (s.Kind==LegacyMigrationCommitStatusKind.NotCommittedConfirmed) return s.ClaimExists||s.ClaimId!=Guid.Empty||!s.NoActiveTransactionConfirmed||s.CurrentProjectVersion!=t.ExpectedProjectVersion||s.CurrentHierarchyVersion!=t.ExpectedHierarchyVersion||s.CurrentMigrationLedgerVersion!=t.ExpectedMigrationLedgerVersion?Conflict("MIGRATION_RECONCILE_RETRY_UNSAFE"):new LegacyMigrationCommitRetrySameOperation(t.ExecutionOperationId,s.StatusVersion);
      if (s.Kind==LegacyMigrationCommitStatusKind.Committed&&s.CommitReceipt is not null&&s.PersistedEvidence is not null&&TokenExact(t,s.PersistedEvidence)&&ReceiptExact(s.CommitReceipt,s.PersistedEvidence)) return new LegacyMigrationCommitReconciled(new LegacyMigrationAtomicCommitReceipt(s.CommitReceipt.CommitId,s.CommitReceipt.CommitVersion.Value,s.CommitReceipt.CommitFingerprint,s.PersistedEvidence.MigrationRunId,t.ExecutionOperationId,s.CommitReceipt.NewProjectVersion.Value,s.CommitReceipt.NewHierarchyVersion.Value,s.CommitReceipt.NewMigrationLedgerVersion.Value,s.CommitReceipt.SourceCount,s.CommitReceipt.MappedCount,s.CommitReceipt.EntityCount,s.CommitReceipt.MappingCount,s.CommitReceipt.MaterializedValueCount));
      // Reached by a Committed status with missing or mismatched receipt or evidence, and by any
      // kind not handled above.
      return Conflict("MIGRATION_RECONCILE_COMMIT_MISMATCH"); }
    catch(OperationCanceledException){return Cancel();} catch{return Unavailable();}
  }
  /// <summary>
  /// Compares identity, fingerprint, expected versions and four counts; MaterializedValueCount is
  /// checked only against the receipt.
  /// </summary>
  static bool TokenExact(LegacyMigrationOutcomeUnknownToken t,LegacyMigrationPersistedCommitEvidence p)=>t.TenantId==p.TenantId&&t.ProjectId==p.ProjectId&&t.OriginalExecutorUserId==p.OriginalExecutorUserId&&t.ExecutionOperationId==p.ExecutionOperationId&&t.EvidenceId==p.EvidenceId&&t.EvidenceVersion==p.EvidenceVersion&&t.MigrationRunId==p.MigrationRunId&&t.CommitFingerprint==p.CommitFingerprint&&t.ExpectedProjectVersion==p.ExpectedProjectVersion&&t.ExpectedHierarchyVersion==p.ExpectedHierarchyVersion&&t.ExpectedMigrationLedgerVersion==p.ExpectedMigrationLedgerVersion&&t.SourceCount==p.SourceCount&&t.MappedCount==p.MappedCount&&t.EntityCount==p.EntityCount&&t.MappingCount==p.MappingCount;
  /// <summary>
  /// Each version must advance by exactly one from the expected value, e.g. expected project
  /// version 7 needs previous 7 and new 8, and exactly one audit and one outbox event must be
  /// recorded.
  /// </summary>
  static bool ReceiptExact(LegacyMigrationAtomicCommitStoreReceipt r,LegacyMigrationPersistedCommitEvidence p)=>r.CommitId!=Guid.Empty&&r.CommitVersion.Value>0&&r.TenantId==p.TenantId&&r.ProjectId==p.ProjectId&&r.ExecutionOperationId==p.ExecutionOperationId&&r.CommitFingerprint==p.CommitFingerprint&&r.SourceCount==p.SourceCount&&r.MappedCount==p.MappedCount&&r.EntityCount==p.EntityCount&&r.MappingCount==p.MappingCount&&r.MaterializedValueCount==p.MaterializedValueCount&&r.AuditEventCount==1&&r.OutboxEventCount==1&&r.PreviousProjectVersion==p.ExpectedProjectVersion&&r.PreviousHierarchyVersion==p.ExpectedHierarchyVersion&&r.PreviousMigrationLedgerVersion==p.ExpectedMigrationLedgerVersion&&r.NewProjectVersion.Value==p.ExpectedProjectVersion.Value+1&&r.NewHierarchyVersion.Value==p.ExpectedHierarchyVersion.Value+1&&r.NewMigrationLedgerVersion.Value==p.ExpectedMigrationLedgerVersion.Value+1;
  /// <summary>
  /// Every conflict shares one message and differs only by code.
  /// </summary>
  static LegacyMigrationCommitReconciliationConflict Conflict(string c)=>new(c,"commit結果を安全に確定できません。"); static LegacyMigrationCommitReconciliationUnavailable Unavailable()=>new("MIGRATION_RECONCILE_UNAVAILABLE","commit statusを確認できません。"); static LegacyMigrationCommitReconciliationCancelled Cancel()=>new("MIGRATION_RECONCILE_CANCELLED","commit照合を取り消しました。");
}
