/*
 * Prepares a commit envelope for one legacy migration run by passing a snapshot of the request
 * through a chain of checks. The chain runs execution authorization, then the evidence gate. It
 * then cross-checks the authorization receipt against the gate candidate and reads the target's
 * authority versions. It re-evaluates the plan invariants, then re-inventories and materializes
 * the source values, matching each value to the candidate's plan. Each failure ends the call with
 * one of four result records (blocked, conflict, unavailable, cancelled), built by private
 * helpers. Only when every check passes are the envelope and its receipt returned together.
 */
using System.Collections.ObjectModel;
using System.Collections.Generic;
using ProgressBoard.Domain.Common; using ProgressBoard.Domain.Migration;
namespace ProgressBoard.Application.Migration;
/// <summary>準備blocked。</summary>
public sealed record LegacyMigrationCommitEnvelopeBlocked(string Code,string SafeMessage):LegacyMigrationCommitEnvelopeResult;
/// <summary>authority不一致。</summary>
public sealed record LegacyMigrationCommitEnvelopeConflict(string Code,string SafeMessage):LegacyMigrationCommitEnvelopeResult;
/// <summary>readerまたは前提をphase失敗なしに確認できない。</summary>
public sealed record LegacyMigrationCommitEnvelopeUnavailable(string Code,string SafeMessage):LegacyMigrationCommitEnvelopeResult;
/// <summary>準備をcommit前にcancelした。</summary>
public sealed record LegacyMigrationCommitEnvelopeCancelled(string Code,string SafeMessage):LegacyMigrationCommitEnvelopeResult;
public sealed class LegacyMigrationCommitEnvelopeService
{
    private readonly LegacyMigrationExecutionAuthorizationService _authorization;
    private readonly LegacyMigrationExecutionEvidenceGateService _gate;
    private readonly ILegacyMigrationTargetAuthorityReader _targetReader;
    /// <summary>
    /// Each of the three collaborators is required, and a null one throws at construction rather
    /// than at the first call.
    /// </summary>
    public LegacyMigrationCommitEnvelopeService(LegacyMigrationExecutionAuthorizationService authorization,LegacyMigrationExecutionEvidenceGateService gate,ILegacyMigrationTargetAuthorityReader targetReader)
    {_authorization=authorization??throw new ArgumentNullException(nameof(authorization));_gate=gate??throw new ArgumentNullException(nameof(gate));_targetReader=targetReader??throw new ArgumentNullException(nameof(targetReader));}
    public async Task<LegacyMigrationCommitEnvelopeResult> PrepareAsync(LegacyMigrationExecutionEvidenceGateRequest request,CancellationToken cancellationToken)
    {
        // Cancellation is reported as a Cancelled result rather than thrown, both here and before
        // the gate phase.
        if(cancellationToken.IsCancellationRequested)return Cancel();
        if(request is null||request.BoardJson is null||request.SettingsJson is null)return Block("MIGRATION_COMMIT_INPUT_REQUIRED");
        // Copying both JSON payloads with ToArray means authorization, the gate and the later
        // re-inventory all read these copies rather than the caller's originals.
        var snapshot=request with{BoardJson=request.BoardJson.ToArray(),SettingsJson=request.SettingsJson.ToArray()};
        var auth=await _authorization.ExecuteAsync(snapshot,cancellationToken).ConfigureAwait(false);
        // Non-ready authorization outcomes are translated one to one. Conflict and Blocked keep
        // the upstream code, while Cancelled and Unavailable get this service's fixed codes.
        switch(auth)
        {
        case LegacyMigrationExecutionAuthorizationCancelled:return Cancel();
        case LegacyMigrationExecutionAuthorizationConflict x:return Conflict(x.Code);
        case LegacyMigrationExecutionAuthorizationUnavailable:return Unavailable();
        case LegacyMigrationExecutionAuthorizationBlocked b:return Block(b.Code);
        }
        // Any authorization result that is neither handled above nor Ready is treated as a block,
        // not a success.
        if(auth is not LegacyMigrationExecutionAuthorizationReady authReady)return Block("MIGRATION_COMMIT_AUTHORIZATION_NOT_READY");
        if(cancellationToken.IsCancellationRequested)return Cancel();
        var gate=await _gate.ExecuteAsync(snapshot,cancellationToken).ConfigureAwait(false);
        switch(gate)
        {
        case LegacyMigrationExecutionEvidenceGateCancelled:return Cancel();
        case LegacyMigrationExecutionEvidenceGateConflict g:return Conflict(g.Code);
        case LegacyMigrationExecutionEvidenceGateUnavailable:return Unavailable();
        case LegacyMigrationExecutionEvidenceGateBlocked g:return Block(g.Code);
        }
        if(gate is not LegacyMigrationExecutionEvidenceGateReady h)return Block("MIGRATION_COMMIT_GATE_NOT_READY");
        // The receipt must describe exactly this candidate. The evidence id is compared in string
        // form, and the event fingerprint is recomputed from the candidate, so a receipt issued
        // for other evidence or another run is a conflict.
        var r=authReady.Receipt;var c=h.Candidate;
        if(r.ExecutorUserId!=c.ExecutorUserId||r.EvidenceId!=c.EvidenceId.ToString()||r.EvidenceVersion!=c.EvidenceVersion.Value||
        r.MigrationRunId!=c.MigrationRunId||r.ExecutionOperationId!=c.ExecutionOperationId||r.EventFingerprint!=LegacyMigrationExecutionAuthorizationService.Fingerprint(c))return Conflict("MIGRATION_COMMIT_AUTHORIZATION_CONFLICT");
        LegacyMigrationTargetAuthoritySnapshot? target;
        // The catch order matters because OperationCanceledException is also an Exception.
        // Cancellation becomes Cancelled, and any other reader failure becomes Unavailable.
        try{target=await _targetReader.ReadAsync(c.TenantId,c.ProjectId,cancellationToken).ConfigureAwait(false);}catch(OperationCanceledException){return Cancel();}catch(Exception){return Unavailable();}
        if(target is null)return Conflict("MIGRATION_COMMIT_TARGET_NOT_FOUND");
        // The project and hierarchy versions must be at least 1, while the ledger version may be
        // 0.
        if(target.TenantId!=c.TenantId||target.ProjectId!=c.ProjectId||target.ProjectVersion.Value<=0||target.HierarchyVersion.Value<=0||target.MigrationLedgerVersion.Value<0)return Conflict("MIGRATION_COMMIT_TARGET_AUTHORITY_CONFLICT");
        // A null or empty active run id means no run holds the target, and the same run id is
        // allowed to continue.
        if(!string.IsNullOrEmpty(target.ActiveMigrationRunId)&&target.ActiveMigrationRunId!=c.MigrationRunId)return Conflict("MIGRATION_COMMIT_OTHER_RUN_ACTIVE");
        var identities=new ReadOnlyCollection<LegacyEntityIdentity>(c.Identities.ToArray());
        var entries=new ReadOnlyCollection<LegacySourceEntry>(c.PlanEntries.ToArray());
        var mappings=new ReadOnlyCollection<LegacyIdMapping>(c.IdMappings.ToArray());
        // The plan is rebuilt from copies of the candidate's collections in the Verified state, so
        // the invariant check sees only candidate data.
        var plan=new LegacyMigrationPlan(c.MigrationRunId,c.PlanOperationId,c.InventoryManifestHash,identities,entries,mappings,MigrationPlanState.Verified);
        var invariant=LegacyMigrationInvariantEvaluator.Evaluate(plan);
        var inventory=c.BindingReceipt;
        // The binding receipt must agree with the invariant counts and be fully mapped. For
        // example, total 10 passes only with mapped 10, excluded 0 and quarantined 0.
        if(!invariant.CanCommit||invariant.SourceEntryCount!=inventory.TotalCount||invariant.MappedCount!=inventory.MappedCount||invariant.ExplicitlyExcludedCount!=inventory.ExplicitlyExcludedCount||invariant.QuarantinedCount!=inventory.QuarantinedCount||inventory.MappedCount!=inventory.TotalCount||inventory.ExplicitlyExcludedCount!=0||inventory.QuarantinedCount!=0)return Block("MIGRATION_COMMIT_INVARIANT_FAILED");
        // The inventory is recomputed from the snapshot bytes, and its manifest hash must equal
        // the one the plan was built on. Any change to the source since preparation is therefore a
        // conflict.
        var currentInventory=new LegacySourceTokenInventory().Create(snapshot.BoardJson,snapshot.SettingsJson);
        if(currentInventory is not LegacySourceTokenInventoryReady inventoryReady||!inventoryReady.IsCompleteInventory||inventoryReady.ManifestHash!=c.InventoryManifestHash)return Conflict("MIGRATION_COMMIT_VALUE_INVENTORY_CONFLICT");
        var materialization=new LegacySourceValueMaterializationService().Materialize(new LegacySourceValueMaterializationRequest(snapshot.BoardJson,snapshot.SettingsJson,inventoryReady),cancellationToken);
        // A cancelled materialization is reported as Cancelled, and any other non-ready outcome is
        // reported as a conflict.
        if(materialization is LegacySourceValueMaterializationCancelled)return Cancel();
        if(materialization is not LegacySourceValueMaterializationReady materialized)return Conflict("MIGRATION_COMMIT_VALUE_MATERIALIZATION_CONFLICT");
        var planValues=new List<LegacyMigrationMaterializedPlanValue>();
        foreach(var value in materialized.Envelope.Values)
        {
            // Each materialized value must match exactly one inventory entry with the same root
            // kind and pointer. It must also agree with that entry on kind and hash, and zero or
            // several matches are a conflict.
            var entry=inventoryReady.Entries.Where(x=>x.RootKind==value.RootKind&&x.Pointer==value.Pointer).ToArray();
            if(entry.Length!=1||entry[0].ValueKind!=value.ValueKind||entry[0].CanonicalValueHash!=value.CanonicalValueHash)return Conflict("MIGRATION_COMMIT_VALUE_TYPE_CONFLICT");
            // Exactly one disposition at this location with the same hash must exist, and it must
            // be Mapped with a plan reference.
            var dispositions=c.Dispositions.Where(x=>x.RootKind==value.RootKind&&x.Pointer==value.Pointer&&x.CanonicalValueHash==value.CanonicalValueHash).ToArray();
            if(dispositions.Length!=1||dispositions[0].Kind!=LegacySourceTokenDispositionKind.Mapped||dispositions[0].PlanReference is null)return Conflict("MIGRATION_COMMIT_VALUE_DISPOSITION_CONFLICT");
            var reference=dispositions[0].PlanReference!;
            // The plan reference must identify exactly one plan entry by collection, legacy key,
            // property kind and hash. Its hash must also equal the value's own hash.
            if(entries.Where(x=>x.CollectionName==reference.CollectionName&&x.LegacyKey==reference.LegacyKey&&x.PropertyKind==reference.PropertyKind&&x.CanonicalValueHash==reference.ValueHash).ToArray().Length!=1||reference.ValueHash!=value.CanonicalValueHash)return Conflict("MIGRATION_COMMIT_VALUE_PLAN_REFERENCE_CONFLICT");
            planValues.Add(new LegacyMigrationMaterializedPlanValue(value.RootKind,value.Pointer,value.ValueKind,value.CanonicalValueHash,value.Classification,value.RegistryVersion,reference,dispositions[0].ConversionWitnessVersion,value.CanonicalUtf8));
        }
        // The loop checks only the values that were materialized. This count check requires one
        // plan value per inventory entry and a token count equal to the receipt total.
        if(planValues.Count!=inventoryReady.Entries.Count||materialized.TokenCount!=inventory.TotalCount)return Conflict("MIGRATION_COMMIT_VALUE_COUNT_CONFLICT");
        // The `with{}` expression stores a copy of the binding receipt record. The target versions
        // read above are captured alongside it.
        var envelope=new LegacyMigrationCommitEnvelope(c.TenantId,c.ProjectId,c.PreparedByUserId,c.ExecutorUserId,c.EvidenceId,c.EvidenceVersion,c.EvidenceFingerprint,c.SourceProjectFingerprint,c.MappingPolicyVersion,r.EventId,new EntityVersion(r.EventVersion),r.EventFingerprint,plan,invariant,inventory with{},new ReadOnlyCollection<LegacyMigrationMaterializedPlanValue>(planValues.ToArray()),materialized.ValueSetFingerprint,target.ProjectVersion,target.HierarchyVersion,target.MigrationLedgerVersion,c.PreparationOperationId,c.ExecutionOperationId);
        // The receipt repeats the scalar ids and versions (run, evidence, event, target versions,
        // operations) that went into the envelope.
        var receipt=new LegacyMigrationCommitEnvelopeReceipt(c.MigrationRunId,c.EvidenceId.ToString(),c.EvidenceVersion.Value,r.EventId,r.EventVersion,r.EventFingerprint,target.ProjectVersion.Value,target.HierarchyVersion.Value,target.MigrationLedgerVersion.Value,c.PreparationOperationId,c.ExecutionOperationId);
        return new LegacyMigrationCommitEnvelopeReady(envelope,receipt);
    }
    /// <summary>
    /// Callers see only these fixed messages. The code is the only part of the result that varies.
    /// </summary>
    private static LegacyMigrationCommitEnvelopeBlocked Block(string c)=>new(c,"移行commit envelopeを準備できません。");
    private static LegacyMigrationCommitEnvelopeConflict Conflict(string c)=>new(c,"移行commit authorityが一致しません。");
    private static LegacyMigrationCommitEnvelopeUnavailable Unavailable()=>new("MIGRATION_COMMIT_AUTHORITY_UNAVAILABLE","移行commit authorityを確認できません。");
    private static LegacyMigrationCommitEnvelopeCancelled Cancel()=>new("MIGRATION_COMMIT_CANCELLED","移行commit準備を取り消しました。");
}
