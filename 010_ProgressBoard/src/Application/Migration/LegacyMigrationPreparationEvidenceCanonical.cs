/*
 * Builds a migration-preparation evidence record from a ready candidate and a source envelope,
 * sorting every collection into a fixed ordinal order and stamping a SHA-256 fingerprint over the
 * whole payload. Verify checks a record on its own terms: digest strings must be 64-character
 * uppercase hex, collections non-null and already sorted, and the fingerprint must recompute
 * exactly. IsStoredMatch and StoredSnapshotsEqual compare two records field by field through
 * PayloadEquals, and a stored record must also carry an assigned id and a positive version. Create
 * and Verify sort and hash the same fields in the same order, so a change to one must be mirrored
 * in the other or existing fingerprints stop verifying.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using ProgressBoard.Core.Identity;
using ProgressBoard.Domain.Common;
using ProgressBoard.Domain.Migration;

namespace ProgressBoard.Application.Migration;

internal static class LegacyMigrationPreparationEvidenceCanonical
{
    /// <summary>
    /// Stored as SchemaVersion and hashed as the first fingerprint field; Verify rejects any record
    /// whose SchemaVersion differs from this value.
    /// </summary>
    internal const string Schema="brilevio/migration-preparation-evidence/v3";
    /// <summary>
    /// String sort keys use the ordinal comparer so order does not depend on culture; other keys
    /// use their default comparer. OrderBy is stable, so items that tie on every key keep their
    /// input order, and that order reaches the hash. Id mappings are not keyed on version, unlike
    /// identities. The binding receipt is taken as a with-copy. The result gets ResourceId.None and
    /// version 0, so it is not yet a stored record and IsStoredMatch will not accept it as the
    /// stored side.
    /// </summary>
    internal static LegacyMigrationPreparationEvidence Create(LegacyMigrationExecutionPreparationReady ready,LegacyProjectSourceEnvelopeReady envelope)
    {var c=ready.Candidate;ReadOnlyCollection<LegacyEntityIdentity> i=Array.AsReadOnly(c.Identities.OrderBy(x=>x.TenantId,StringComparer.Ordinal).ThenBy(x=>x.SourceProjectFingerprint,StringComparer.Ordinal).ThenBy(x=>x.EntityType).ThenBy(x=>x.LegacyEntityKey,StringComparer.Ordinal).ThenBy(x=>x.EntityVersion.Value).ToArray());ReadOnlyCollection<LegacySourceEntry> e=Array.AsReadOnly(c.Entries.OrderBy(x=>x.CollectionName,StringComparer.Ordinal).ThenBy(x=>x.LegacyKey,StringComparer.Ordinal).ThenBy(x=>x.PropertyKind).ThenBy(x=>x.CanonicalValueHash,StringComparer.Ordinal).ToArray());ReadOnlyCollection<LegacyIdMapping> m=Array.AsReadOnly(c.IdMappings.OrderBy(x=>x.Identity.TenantId,StringComparer.Ordinal).ThenBy(x=>x.Identity.SourceProjectFingerprint,StringComparer.Ordinal).ThenBy(x=>x.Identity.EntityType).ThenBy(x=>x.Identity.LegacyEntityKey,StringComparer.Ordinal).ToArray());ReadOnlyCollection<LegacySourceTokenEntry> t=Array.AsReadOnly(envelope.Inventory.Entries.OrderBy(x=>x.RootKind).ThenBy(x=>x.Pointer,StringComparer.Ordinal).ThenBy(x=>x.CanonicalValueHash,StringComparer.Ordinal).ToArray());ReadOnlyCollection<LegacySourceTokenDisposition> d=Array.AsReadOnly(ready.Dispositions.OrderBy(x=>x.RootKind).ThenBy(x=>x.Pointer,StringComparer.Ordinal).ThenBy(x=>x.CanonicalValueHash,StringComparer.Ordinal).ToArray());var b=ready.BindingReceipt with{};string h=ComputeFingerprint(Schema,c.TenantId,c.ProjectId,c.ActorUserId,c.MigrationRunId,c.PlanOperationId,c.InvocationOperationId,envelope.SourceProjectFingerprint,c.InventoryManifestHash,c.BindingFingerprint,c.AuditFingerprint,ready.MappingPolicyVersion,c.InventoryTotalCount,c.InventoryMappedCount,c.InventoryExplicitlyExcludedCount,c.InventoryQuarantinedCount,c.InventoryUnknownCount,c.IsCompleteMigration,i,e,m,t,d,b);return new(ResourceId.None,new(0),Schema,c.TenantId,c.ProjectId,c.ActorUserId,c.MigrationRunId,c.PlanOperationId,c.InvocationOperationId,envelope.SourceProjectFingerprint,c.InventoryManifestHash,c.BindingFingerprint,c.AuditFingerprint,ready.MappingPolicyVersion,c.InventoryTotalCount,c.InventoryMappedCount,c.InventoryExplicitlyExcludedCount,c.InventoryQuarantinedCount,c.InventoryUnknownCount,c.IsCompleteMigration,i,e,m,t,d,b,h);}
    /// <summary>
    /// Ids and versions are not compared with expected, which comes from Create with None and 0;
    /// instead stored must have a real id, version above 0 and a well-formed fingerprint. The
    /// fingerprint is compared, not recomputed, inside PayloadEquals.
    /// </summary>
    internal static bool IsStoredMatch(LegacyMigrationPreparationEvidence expected,LegacyMigrationPreparationEvidence stored)=>stored is not null&&!stored.EvidenceId.IsNone&&stored.EntityVersion.Value>0&&Canonical(stored.EvidenceFingerprint)&&PayloadEquals(expected,stored);
    /// <summary>
    /// Both snapshots must share id and version as well as payload, so the same content saved under
    /// another id or version is not equal.
    /// </summary>
    internal static bool StoredSnapshotsEqual(LegacyMigrationPreparationEvidence a,LegacyMigrationPreparationEvidence b)=>a is not null&&b is not null&&a.EvidenceId==b.EvidenceId&&a.EntityVersion==b.EntityVersion&&PayloadEquals(a,b);
    /// <summary>
    /// Each SequenceEqual against a sorted copy checks that the stored list is already in Create's
    /// order; ties keep their place in a stable sort, so they pass. The fingerprint is then
    /// recomputed from the record's own fields, so any field edited after creation fails.
    /// EvidenceId and EntityVersion are not checked here.
    /// </summary>
    internal static bool Verify(LegacyMigrationPreparationEvidence e)=>e is not null&&
        e.SchemaVersion==Schema&&Canonical(e.SourceProjectFingerprint)&&Canonical(e.InventoryManifestHash)&&Canonical(e.BindingFingerprint)&&Canonical(e.AuditFingerprint)&&Canonical(e.EvidenceFingerprint)&&e.Identities is not null&&e.PlanEntries is not null&&e.IdMappings is not null&&e.InventoryEntries is not null&&e.Dispositions is not null&&e.BindingReceipt is not null&&
        e.Identities.SequenceEqual(e.Identities.OrderBy(x=>x.TenantId,StringComparer.Ordinal).ThenBy(x=>x.SourceProjectFingerprint,StringComparer.Ordinal).ThenBy(x=>x.EntityType).ThenBy(x=>x.LegacyEntityKey,StringComparer.Ordinal).ThenBy(x=>x.EntityVersion.Value))&&
        e.PlanEntries.SequenceEqual(e.PlanEntries.OrderBy(x=>x.CollectionName,StringComparer.Ordinal).ThenBy(x=>x.LegacyKey,StringComparer.Ordinal).ThenBy(x=>x.PropertyKind).ThenBy(x=>x.CanonicalValueHash,StringComparer.Ordinal))&&
        e.IdMappings.SequenceEqual(e.IdMappings.OrderBy(x=>x.Identity.TenantId,StringComparer.Ordinal).ThenBy(x=>x.Identity.SourceProjectFingerprint,StringComparer.Ordinal).ThenBy(x=>x.Identity.EntityType).ThenBy(x=>x.Identity.LegacyEntityKey,StringComparer.Ordinal))&&
        e.InventoryEntries.SequenceEqual(e.InventoryEntries.OrderBy(x=>x.RootKind).ThenBy(x=>x.Pointer,StringComparer.Ordinal).ThenBy(x=>x.CanonicalValueHash,StringComparer.Ordinal))&&
        e.Dispositions.SequenceEqual(e.Dispositions.OrderBy(x=>x.RootKind).ThenBy(x=>x.Pointer,StringComparer.Ordinal).ThenBy(x=>x.CanonicalValueHash,StringComparer.Ordinal))&&
        e.EvidenceFingerprint==ComputeFingerprint(e.SchemaVersion,e.TenantId,e.ProjectId,e.ActorUserId,e.MigrationRunId,e.PlanOperationId,e.InvocationOperationId,e.SourceProjectFingerprint,e.InventoryManifestHash,e.BindingFingerprint,e.AuditFingerprint,e.MappingPolicyVersion,e.InventoryTotalCount,e.InventoryMappedCount,e.InventoryExplicitlyExcludedCount,e.InventoryQuarantinedCount,e.InventoryUnknownCount,e.IsCompleteMigration,e.Identities,e.PlanEntries,e.IdMappings,e.InventoryEntries,e.Dispositions,e.BindingReceipt);
    /// <summary>
    /// The anonymous object's properties serialize in declaration order, giving a fixed JSON
    /// layout; ids become strings via ToString and operation ids via Value. Lists serialize in
    /// their current order, which is why callers sort first. The 32-byte digest becomes 64
    /// uppercase hex characters, the shape Canonical requires.
    /// </summary>
    private static string ComputeFingerprint(string schema,TenantId tenant,ResourceId project,UserId actor,string run,OperationId planOperation,OperationId invocationOperation,string sourceProjectFingerprint,string inventory,string bindingFingerprint,string audit,string policy,int total,int mapped,int excluded,int quarantined,int unknown,bool complete,IReadOnlyList<LegacyEntityIdentity>identities,IReadOnlyList<LegacySourceEntry>entries,IReadOnlyList<LegacyIdMapping>maps,IReadOnlyList<LegacySourceTokenEntry>tokens,IReadOnlyList<LegacySourceTokenDisposition>dispositions,LegacyMigrationInventoryBoundReceipt binding)=>Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new{schema,tenant=tenant.ToString(),project=project.ToString(),actor=actor.ToString(),run,planOperation=planOperation.Value,invocationOperation=invocationOperation.Value,sourceProjectFingerprint,inventory,bindingFingerprint,audit,policy,total,mapped,excluded,quarantined,unknown,complete,identities,entries,maps,tokens,dispositions,binding})));
    /// <summary>
    /// Any null collection on either side yields false instead of throwing. Scalars and the binding
    /// receipt compare with ==, and each list element by element in order, so equal sets in
    /// different order are not equal.
    /// </summary>
    internal static bool PayloadEquals(LegacyMigrationPreparationEvidence a,LegacyMigrationPreparationEvidence b)=>a is not null&&b is not null&&a.Identities is not null&&b.Identities is not null&&a.PlanEntries is not null&&b.PlanEntries is not null&&a.IdMappings is not null&&b.IdMappings is not null&&a.InventoryEntries is not null&&b.InventoryEntries is not null&&a.Dispositions is not null&&b.Dispositions is not null&&a.BindingReceipt is not null&&b.BindingReceipt is not null&&a.SchemaVersion==b.SchemaVersion&&a.TenantId==b.TenantId&&a.ProjectId==b.ProjectId&&a.ActorUserId==b.ActorUserId&&a.MigrationRunId==b.MigrationRunId&&a.PlanOperationId==b.PlanOperationId&&a.InvocationOperationId==b.InvocationOperationId&&a.SourceProjectFingerprint==b.SourceProjectFingerprint&&a.InventoryManifestHash==b.InventoryManifestHash&&a.BindingFingerprint==b.BindingFingerprint&&a.AuditFingerprint==b.AuditFingerprint&&a.MappingPolicyVersion==b.MappingPolicyVersion&&a.InventoryTotalCount==b.InventoryTotalCount&&a.InventoryMappedCount==b.InventoryMappedCount&&a.InventoryExplicitlyExcludedCount==b.InventoryExplicitlyExcludedCount&&a.InventoryQuarantinedCount==b.InventoryQuarantinedCount&&a.InventoryUnknownCount==b.InventoryUnknownCount&&a.IsCompleteMigration==b.IsCompleteMigration&&a.EvidenceFingerprint==b.EvidenceFingerprint&&a.Identities.SequenceEqual(b.Identities)&&a.PlanEntries.SequenceEqual(b.PlanEntries)&&a.IdMappings.SequenceEqual(b.IdMappings)&&a.InventoryEntries.SequenceEqual(b.InventoryEntries)&&a.Dispositions.SequenceEqual(b.Dispositions)&&a.BindingReceipt==b.BindingReceipt;
    /// <summary>
    /// Null fails the pattern; only exactly 64 characters of 0-9 and uppercase A-F pass, so a
    /// lowercase hex digest of the same bytes is rejected.
    /// </summary>
    internal static bool Canonical(string x)=>x is{Length:64}&&x.All(c=>c is>='0'and<='9'or>='A'and<='F');
}
