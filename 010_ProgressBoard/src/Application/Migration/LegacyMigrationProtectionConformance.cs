/*
 * Checks a candidate's migration-protection evidence against a probe context and, when every rule
 * holds, returns a receipt carrying a SHA-256 fingerprint of that evidence. VerifyAsync validates
 * the context, asks the candidate for evidence, applies Valid, then Fingerprint. Cancellation, a
 * broken rule and any other exception each map to a distinct result type with a fixed code and
 * message.
 */
namespace ProgressBoard.Application.Migration;

public sealed record LegacyMigrationProtectionConformanceReceipt(
 string SchemaVersion,
 ProgressBoard.Core.Identity.TenantId TenantId,
 ProgressBoard.Core.Identity.ResourceId ProjectId,
 ProgressBoard.Domain.Common.OperationId OperationId,
 string EvidenceFingerprint,
 int SurfaceCount,
 int NonceCount,
 string OriginalKeyVersion,
 string RotatedKeyVersion);

public sealed class LegacyMigrationProtectionConformance
{
 private readonly ILegacyMigrationProtectionCandidate candidate;
 public LegacyMigrationProtectionConformance(ILegacyMigrationProtectionCandidate candidate)=>this.candidate=candidate??throw new ArgumentNullException(nameof(candidate));
 public async ValueTask<LegacyMigrationProtectionConformanceResult> VerifyAsync(LegacyMigrationProtectionProbeContext? context,CancellationToken ct)
 {
 // Cancellation is checked before the context, so a cancelled token yields Cancel even when the
 // context is null.
 if(ct.IsCancellationRequested)return Cancel();
 if(context is null||context.TenantId.IsNone||context.ProjectId.IsNone||!context.OperationId.IsValid||string.IsNullOrWhiteSpace(context.SchemaVersion)||string.IsNullOrWhiteSpace(context.DataVersion))return Fail("CONTEXT");
 try
 {
 var e=await candidate.CollectEvidenceAsync(context,ct);
 if(!Valid(context,e))return Fail("EVIDENCE");
 var fingerprint=Fingerprint(context,e);
 // SurfaceCount is the constant 5, matching the exact marker count Valid demands, not a value read
 // from the evidence.
 return new LegacyMigrationProtectionConformanceReady(new("nws/migration-protection-conformance/v1",context.TenantId,context.ProjectId,context.OperationId,fingerprint,5,e.NonceIds.Count,e.OriginalKeyVersion,e.RotatedKeyVersion));
 }
 catch(OperationCanceledException){return Cancel();}
 catch{return new LegacyMigrationProtectionConformanceUnavailable("MIGRATION_PROTECTION_UNAVAILABLE","保護方式の検証証拠を確定できません。");}
 }
 /// <summary>
 /// Passes only if all of these hold: exactly five marker entries, with each enum surface present
 /// at count zero. All four denial flags must be true, and the AAD fields must equal the context
 /// values as strings. There must be at least two non-blank, ordinally distinct nonce ids, with
 /// reuse denied. The two key versions must be non-blank and different, and all four lifecycle
 /// checks must pass. No secret, key material, sensitive log match or plaintext fallback may
 /// appear. For example, nonces ["a","a"] fail the distinctness check.
 /// </summary>
 private static bool Valid(LegacyMigrationProtectionProbeContext c,LegacyMigrationProtectionEvidence e)
=>e.PlaintextMarkerCounts.Count==5&&Enum.GetValues<LegacyMigrationProtectedSurface>().All(x=>e.PlaintextMarkerCounts.TryGetValue(x,out var n)&&n==0)&&e.WrongKeyDenied&&e.MissingKeyDenied&&e.TagTamperDenied&&e.HmacTamperDenied&&e.AadTenant==c.TenantId.ToString()&&e.AadProject==c.ProjectId.ToString()&&e.AadSchema==c.SchemaVersion&&e.AadVersion==c.DataVersion&&e.NonceIds.Count>1&&e.NonceIds.All(x=>!string.IsNullOrWhiteSpace(x))&&e.NonceIds.Distinct(StringComparer.Ordinal).Count()==e.NonceIds.Count&&e.NonceReuseDenied&&!string.IsNullOrWhiteSpace(e.OriginalKeyVersion)&&!string.IsNullOrWhiteSpace(e.RotatedKeyVersion)&&e.OriginalKeyVersion!=e.RotatedKeyVersion&&e.RekeyPassed&&e.RestartPassed&&e.CrashRecoveryPassed&&e.BackupRestorePassed&&!e.SecretObserved&&!e.KeyMaterialObserved&&e.SensitiveLogMatchCount==0&&!e.PlaintextFallbackUsed;
 /// <summary>
 /// Markers are ordered by surface and nonces sorted ordinally, so the same evidence hashes
 /// identically whatever the dictionary or list order. Convert.ToHexString gives uppercase hex.
 /// </summary>
 private static string Fingerprint(LegacyMigrationProtectionProbeContext c,LegacyMigrationProtectionEvidence e)
=>Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new{schema="nws/migration-protection-evidence/v1",tenant=c.TenantId.ToString(),project=c.ProjectId.ToString(),c.SchemaVersion,c.DataVersion,operation=c.OperationId.Value,markers=e.PlaintextMarkerCounts.OrderBy(x=>x.Key).Select(x=>new{surface=(int)x.Key,count=x.Value}),nonces=e.NonceIds.Order(StringComparer.Ordinal),e.WrongKeyDenied,e.MissingKeyDenied,e.TagTamperDenied,e.HmacTamperDenied,e.AadTenant,e.AadProject,e.AadSchema,e.AadVersion,e.NonceReuseDenied,e.OriginalKeyVersion,e.RotatedKeyVersion,e.RekeyPassed,e.RestartPassed,e.CrashRecoveryPassed,e.BackupRestorePassed,e.SecretObserved,e.KeyMaterialObserved,e.SensitiveLogMatchCount,e.PlaintextFallbackUsed})));
 /// <summary>
 /// Fail("EVIDENCE") yields the code MIGRATION_PROTECTION_EVIDENCE_FAILED.
 /// </summary>
 private static LegacyMigrationProtectionConformanceFailed Fail(string c)=>new($"MIGRATION_PROTECTION_{c}_FAILED","保護方式が必須検査を満たしていません。");
 private static LegacyMigrationProtectionConformanceCancelled Cancel()=>new("MIGRATION_PROTECTION_CANCELLED","保護方式の検査を取り消しました。");
}
