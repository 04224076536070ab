/*
 * Checks that a complete legacy token inventory, a migration plan and one disposition per
 * inventory token all agree. Bind recomputes the inventory manifest hash from the entries and
 * checks it, the run id and the operation ids against the request and the plan. It then matches
 * dispositions to entries by a root, pointer and value-hash key, and matches mapped dispositions
 * to plan entries by reference. The first failed check returns its conflict code; on success a
 * SHA-256 fingerprint over the ordered dispositions and the ids goes into the receipt.
 */
namespace ProgressBoard.Application.Migration;
using ProgressBoard.Core.Session;
using ProgressBoard.Core.Identity;
using ProgressBoard.Domain.Common;
using ProgressBoard.Domain.Migration;

/// <summary>
/// Result for a cancelled token; unlike Conflict it carries its own code and message.
/// </summary>
public sealed record LegacyMigrationInventoryBindingCancelled(string Code,string SafeMessage):LegacyMigrationInventoryBindingResult;
public sealed class LegacyMigrationInventoryBinding
{
 /// <summary>
 /// Each rejection is a LegacyMigrationInventoryBindingConflict whose code names the first failed
 /// check, and cancellation is polled before the checks and again once per disposition.
 /// </summary>
 public LegacyMigrationInventoryBindingResult Bind(LegacyMigrationInventoryBindingRequest request,CancellationToken cancellationToken)
 {
  if(cancellationToken.IsCancellationRequested)return new LegacyMigrationInventoryBindingCancelled("MIGRATION_BINDING_CANCELLED","移行対応表の確認を取り消しました。");
  if(request is null||request.Inventory is null||request.Plan is null||request.Dispositions is null)return Conflict("MIGRATION_BINDING_INPUT_REQUIRED");
  // An empty inventory is rejected here, so versions[0] below always exists.
  var entries=request.Inventory.Entries.ToArray(); var dispositions=request.Dispositions.ToArray(); if(entries.Length==0)return Conflict("MIGRATION_BINDING_INVENTORY_EMPTY");
  var versions=entries.Select(x=>x.RegistryVersion).Distinct(StringComparer.Ordinal).ToArray();
  var manifest=ComputeInventoryManifest(entries);
  // Requires one registry version across all entries and a 64-character uppercase hex manifest
  // that equals the recomputed one. It also requires the authority roots, a complete inventory,
  // and plan, run and operation ids that match and are valid.
  if(versions.Length!=1||!IsCanonicalHash(request.Inventory.ManifestHash)||!FixedEquals(manifest,request.Inventory.ManifestHash)||!HasAuthorityRoots(entries)||!request.Inventory.IsCompleteInventory||request.Plan.SourceManifestHash!=request.Inventory.ManifestHash||request.MigrationRunId!=request.Plan.MigrationRunId||request.PlanOperationId!=request.Plan.OperationId||!request.PlanOperationId.IsValid||!request.InvocationOperationId.IsValid)return Conflict("MIGRATION_BINDING_AUTHORITY_MISMATCH");
  if(entries.Length!=dispositions.Length)return Conflict("MIGRATION_BINDING_TOKEN_COUNT_MISMATCH");
  // Two tokens at the same pointer with different value hashes get distinct keys.
  var sourceKeys=entries.Select(TokenKey).ToHashSet(StringComparer.Ordinal); var dispositionKeys=dispositions.Select(TokenKey).ToArray();
  // With equal counts, no duplicate disposition keys and equal sets, the entry keys are unique
  // too, so each disposition matches exactly one entry.
  if(dispositionKeys.Distinct(StringComparer.Ordinal).Count()!=dispositionKeys.Length||!sourceKeys.SetEquals(dispositionKeys))return Conflict("MIGRATION_BINDING_TOKEN_SET_MISMATCH");
  foreach(var disposition in dispositions)
  {
   if(cancellationToken.IsCancellationRequested)return new LegacyMigrationInventoryBindingCancelled("MIGRATION_BINDING_CANCELLED","移行対応表の確認を取り消しました。");
   // Single cannot fail here because of the key checks above.
   var entry=entries.Single(x=>TokenKey(x)==TokenKey(disposition));
   // A mapped disposition needs a plan reference and no reason code, plus a versioned witness such
   // as "a/b" when its entry is classified Unknown. Any other kind needs no plan reference, no
   // witness and a versioned reason code.
   if(disposition.Kind==LegacySourceTokenDispositionKind.Mapped){if(disposition.PlanReference is null)return Conflict("MIGRATION_BINDING_REFERENCE_REQUIRED"); if(disposition.ReasonCode is not null)return Conflict("MIGRATION_BINDING_MAPPED_REASON_FORBIDDEN"); if(entry.Classification==LegacyTokenClassification.Unknown&&!IsVersioned(disposition.ConversionWitnessVersion))return Conflict("MIGRATION_BINDING_UNKNOWN_WITNESS_REQUIRED");}
   else if(disposition.PlanReference is not null||disposition.ConversionWitnessVersion is not null||!IsVersioned(disposition.ReasonCode))return Conflict("MIGRATION_BINDING_REASON_REQUIRED");
  }
  // The null-forgiving operator holds because the loop rejected every mapped disposition without a
  // plan reference.
  var planRefs=request.Plan.Entries.Select(Reference).ToArray(); var mapped=dispositions.Where(x=>x.Kind==LegacySourceTokenDispositionKind.Mapped).Select(x=>x.PlanReference!).ToArray();
  // Each plan entry must be the target of exactly one mapped disposition, and each mapped
  // reference must name a plan entry, with no duplicates on either side.
  if(mapped.Distinct().Count()!=mapped.Length||planRefs.Distinct().Count()!=planRefs.Length||!planRefs.ToHashSet().SetEquals(mapped))return Conflict("MIGRATION_BINDING_PLAN_SET_MISMATCH");
  var version=versions[0];
  // Sorting by root kind and then by ordinal pointer makes the fingerprint independent of the
  // order in which dispositions were supplied.
  var ordered=dispositions.OrderBy(x=>x.RootKind).ThenBy(x=>x.Pointer,StringComparer.Ordinal).Select(x=>new{RootKind=(int)x.RootKind,x.Pointer,x.CanonicalValueHash,Kind=(int)x.Kind,Plan=x.PlanReference is null?null:new{x.PlanReference.CollectionName,x.PlanReference.LegacyKey,PropertyKind=(int)x.PlanReference.PropertyKind,x.PlanReference.ValueHash},x.ReasonCode,x.ConversionWitnessVersion}).ToArray();
  // The fixed binding label, registry version, manifest hash, run and operation ids and ordered
  // dispositions are serialised to JSON and hashed; ToHexString gives 64 uppercase hex characters.
  var multi=System.Security.Cryptography.SHA256.HashData(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new{binding="nws/migration-inventory-binding/v1",version,rootManifestHash=request.Inventory.ManifestHash,request.MigrationRunId,operation=request.PlanOperationId.Value,invocation=request.InvocationOperationId.Value,dispositions=ordered })); var receiptHash=Convert.ToHexString(multi);
  // UnknownCount comes from entry classifications, while the per-kind counts come from
  // dispositions; TotalCount equals both list lengths after the count check.
  return new LegacyMigrationInventoryBoundReceipt(version,request.Inventory.ManifestHash,request.MigrationRunId,request.PlanOperationId,request.InvocationOperationId,entries.Length,mapped.Length,dispositions.Count(x=>x.Kind==LegacySourceTokenDispositionKind.ExplicitlyExcluded),dispositions.Count(x=>x.Kind==LegacySourceTokenDispositionKind.Quarantined),entries.Count(x=>x.Classification==LegacyTokenClassification.Unknown),receiptHash);
 }
 static string TokenKey(LegacySourceTokenEntry x)=>$"{(int)x.RootKind}\u001F{x.Pointer}\u001F{x.CanonicalValueHash}";
 static string TokenKey(LegacySourceTokenDisposition x)=>$"{(int)x.RootKind}\u001F{x.Pointer}\u001F{x.CanonicalValueHash}";
 static LegacyPlanEntryReference Reference(LegacySourceEntry x)=>new(x.CollectionName,x.LegacyKey,x.PropertyKind,x.CanonicalValueHash);
 /// <summary>
 /// Each line also includes value kind, classification and registry version, so a change to any
 /// field changes the hash; lines are sorted like the fingerprint and joined with newlines.
 /// </summary>
 static string ComputeInventoryManifest(IEnumerable<LegacySourceTokenEntry> entries){var canonical=entries.OrderBy(x=>x.RootKind).ThenBy(x=>x.Pointer,StringComparer.Ordinal).Select(x=>$"{(int)x.RootKind}\u001F{x.Pointer}\u001F{(byte)x.ValueKind}\u001F{x.CanonicalValueHash}\u001F{(int)x.Classification}\u001F{x.RegistryVersion}");return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(string.Join("\n",canonical))));}
 /// <summary>
 /// True only when BoardData has a token at or below each of the three listed roots and
 /// ProgressStepSettings has one at or below its root. The trailing slash stops a sibling pointer
 /// that merely starts with the same text from counting.
 /// </summary>
 static bool HasAuthorityRoots(IEnumerable<LegacySourceTokenEntry> entries){var core=new[]{"/版","/これより古いアプリは使えない","/プロジェクト"};return core.All(root=>entries.Any(x=>x.RootKind==LegacySourceRootKind.BoardData&&(x.Pointer==root||x.Pointer.StartsWith(root+"/",StringComparison.Ordinal))))&&entries.Any(x=>x.RootKind==LegacySourceRootKind.ProgressStepSettings&&(x.Pointer=="/進捗項目"||x.Pointer.StartsWith("/進捗項目/",StringComparison.Ordinal)));}
 /// <summary>
 /// Accepts exactly 64 digits or uppercase A–F, the form ToHexString produces; null or lowercase
 /// input fails.
 /// </summary>
 static bool IsCanonicalHash(string? value)=>value?.Length==64&&value.All(c=>(c>='0'&&c<='9')||(c>='A'&&c<='F'));
 /// <summary>
 /// Both strings are 64 ASCII characters here, so the fixed-time comparison gets equal-length
 /// arrays.
 /// </summary>
 static bool FixedEquals(string left,string right)=>System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(System.Text.Encoding.ASCII.GetBytes(left),System.Text.Encoding.ASCII.GetBytes(right));
 /// <summary>
 /// Needs a slash and no empty segment: "v1/x" passes, while "v1", "/v1" and "v1//x" fail.
 /// </summary>
 static bool IsVersioned(string? value)=>!string.IsNullOrWhiteSpace(value)&&value.Contains('/',StringComparison.Ordinal)&&value.Split('/').All(x=>x.Length>0);
 /// <summary>
 /// Every conflict shares this message, so only Code tells the checks apart.
 /// </summary>
 static LegacyMigrationInventoryBindingConflict Conflict(string code)=>new(code,"移行元の全項目と移行計画の対応が一致しません。");
}
public sealed record LegacyMigrationPreparationEvidenceRequest(ActiveSession Session,ResourceKey ProjectScope,LegacyMigrationExecutionPreparationRequest PreparationRequest);
/// <summary>
/// Groups tenant, actor, command code and invocation operation id into one value.
/// </summary>
public sealed record LegacyMigrationPreparationEvidenceIdempotencyKey(TenantId TenantId,UserId ActorUserId,string CommandCode,OperationId InvocationOperationId);
