/*
 * Decides whether a candidate's protection evidence satisfies the required checks for one tenant,
 * project and operation, and returns one of four result records. VerifyAsync first validates the
 * probe context. It then collects evidence from the candidate, validates that evidence against the
 * context, and hashes both into the fingerprint on the Ready receipt. A failed check gives Blocked
 * with a stage code, cancellation gives Cancelled, and any other exception gives Unavailable.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
namespace ProgressBoard.Application.ExternalOrder;
/// <summary>
/// VerifyAsync copies the identity and version fields from the context. It sets SurfaceCount to 5
/// and NonceCount to the number of nonce ids, which validation has already required to be at least
/// two and distinct.
/// </summary>
public sealed record ExternalOrderPreviewProtectionConformanceReceipt(string SchemaVersion,
ProgressBoard.Core.Identity.TenantId TenantId,ProgressBoard.Core.Identity.ResourceId ProjectId,
ProgressBoard.Core.Identity.ResourceKey Scope,ProgressBoard.Domain.Common.OperationId OperationId,
string ProtectionVersion,string KeyVersion,string PolicyVersion,string EvidenceFingerprint,int SurfaceCount,int NonceCount);
public sealed class ExternalOrderPreviewProtectionConformance
{
    private readonly IExternalOrderPreviewProtectionConformanceCandidate candidate;
    public ExternalOrderPreviewProtectionConformance(IExternalOrderPreviewProtectionConformanceCandidate candidate)=>this.candidate=candidate??throw new ArgumentNullException(nameof(candidate));
    public async ValueTask<ExternalOrderPreviewProtectionConformanceResult> VerifyAsync(ExternalOrderPreviewProtectionProbeContext context,CancellationToken ct)
    {
        // An already-cancelled token returns Cancelled before the context is checked. A bad
        // context returns EXT_PREVIEW_PROTECTION_CONTEXT_BLOCKED without ever calling the
        // candidate.
        if(ct.IsCancellationRequested)return Cancel();if(!Context(context))return Block("CONTEXT");
        try
        {
            // The second cancellation check means a candidate that ignores the token and returns
            // late still yields Cancelled, through the catch below.
            var evidence=await candidate.CollectEvidenceAsync(context,ct);ct.ThrowIfCancellationRequested();
            if(!Valid(context,evidence))return Block("EVIDENCE");
            var fingerprint=Fingerprint(context,evidence);
            return new ExternalOrderPreviewProtectionConformanceReady(new("nws/external-order-preview-protection-conformance/v1",
            context.TenantId,context.ProjectId,context.Scope,context.OperationId,context.ProtectionVersion,context.KeyVersion,
            context.PolicyVersion,fingerprint,5,evidence.NonceIds.Count));
        }
        catch(OperationCanceledException){return Cancel();}
        catch{return new ExternalOrderPreviewProtectionConformanceUnavailable("EXT_PREVIEW_PROTECTION_UNAVAILABLE","保護方式の検査証拠を確定できません。");}
    }
    /// <summary>
    /// A null context returns false rather than throwing. The scope's tenant and project must equal
    /// the context's own ids.
    /// </summary>
    private static bool Context(ExternalOrderPreviewProtectionProbeContext c)=>c is not null&&!c.TenantId.IsNone&&!c.ProjectId.IsNone
        &&c.Scope.IsComplete&&c.Scope.Tenant==c.TenantId&&c.Scope.Project==c.ProjectId&&c.OperationId.IsValid
        &&Text(c.SchemaVersion)&&Text(c.ProtectionVersion)&&Text(c.KeyVersion)&&Text(c.PolicyVersion);
    private static bool Valid(ExternalOrderPreviewProtectionProbeContext c,ExternalOrderPreviewProtectionEvidence e)
    {
        // MarkerCounts is read once, because each read builds a new dictionary.
        if(e is null)return false;var counts=e.MarkerCounts;
        // The map needs exactly five entries, with every surface value present at count 0; one
        // surface at count 1 fails.
        if(counts.Count!=5||!Enum.GetValues<ExternalOrderPreviewProtectedSurface>().All(x=>counts.TryGetValue(x,out var n)&&n==0))return false;
        if(!e.WrongKeyDenied||!e.MissingKeyDenied||!e.TagTamperDenied||!e.CiphertextTamperDenied)return false;
        // Each AAD string must equal the context value in string form. Nonces need at least two
        // entries, none blank, and no ordinal duplicates; ["n1","n1"] has one distinct entry
        // against two and fails. The original key version must equal the context's and differ from
        // the rotated one.
        if(e.AadTenant!=c.TenantId.ToString()||e.AadProject!=c.ProjectId.ToString()||e.AadResource!=c.Scope.Resource.ToString()
            ||e.AadSchema!=c.SchemaVersion||e.AadProtectionVersion!=c.ProtectionVersion||e.AadPolicyVersion!=c.PolicyVersion
            ||e.AadOperationId!=c.OperationId.Value||e.AadKeyVersion!=c.KeyVersion||e.NonceIds.Count<2
            ||!e.NonceIds.All(Text)||e.NonceIds.Distinct(StringComparer.Ordinal).Count()!=e.NonceIds.Count
            ||!e.NonceReuseDenied||!Text(e.OriginalKeyVersion)||!Text(e.RotatedKeyVersion)||e.OriginalKeyVersion!=c.KeyVersion
            ||e.OriginalKeyVersion==e.RotatedKeyVersion||!e.RotationPassed||!e.RestartPassed||!e.CrashRecoveryPassed
            ||!e.BackupRestorePassed||!e.OrphanRetained||!e.OrphanExpiryPassed||e.SecretObserved||e.KeyMaterialObserved
            ||e.SensitiveLogMatchCount!=0||e.PlaintextFallbackUsed)return false;
        return true;
    }
    /// <summary>
    /// Returns the uppercase hex SHA-256 of the JSON. Markers are sorted by surface and nonces
    /// ordinally, so the same evidence given in another order hashes the same.
    /// </summary>
    private static string Fingerprint(ExternalOrderPreviewProtectionProbeContext c,ExternalOrderPreviewProtectionEvidence e)=>Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new{SchemaVersion="nws/external-order-preview-protection-evidence/v1",Tenant=c.TenantId.Value,Project=c.ProjectId.Value,ScopeTenant=c.Scope.Tenant.Value,ScopeProject=c.Scope.Project.Value,ScopeResource=c.Scope.Resource.Value,Operation=c.OperationId.Value,ContextSchema=c.SchemaVersion,c.ProtectionVersion,c.KeyVersion,c.PolicyVersion,Markers=e.MarkerCounts.OrderBy(x=>x.Key).Select(x=>new{Surface=(int)x.Key,Count=x.Value}),Nonces=e.NonceIds.Order(StringComparer.Ordinal),Wrong=e.WrongKeyDenied,Missing=e.MissingKeyDenied,Tag=e.TagTamperDenied,Tamper=e.CiphertextTamperDenied,AadTenant=e.AadTenant,AadProject=e.AadProject,AadResource=e.AadResource,AadSchema=e.AadSchema,AadProtection=e.AadProtectionVersion,AadPolicy=e.AadPolicyVersion,AadOperation=e.AadOperationId,AadKey=e.AadKeyVersion,Reuse=e.NonceReuseDenied,OriginalKey=e.OriginalKeyVersion,RotatedKey=e.RotatedKeyVersion,RotationPassed=e.RotationPassed,RestartPassed=e.RestartPassed,CrashRecoveryPassed=e.CrashRecoveryPassed,BackupRestorePassed=e.BackupRestorePassed,OrphanRetained=e.OrphanRetained,OrphanExpiryPassed=e.OrphanExpiryPassed,SecretObserved=e.SecretObserved,KeyMaterialObserved=e.KeyMaterialObserved,SensitiveLogMatchCount=e.SensitiveLogMatchCount,PlaintextFallbackUsed=e.PlaintextFallbackUsed})));
    /// <summary>
    /// "v1" passes; " v1", "" and null fail.
    /// </summary>
    private static bool Text(string? value)=>!string.IsNullOrWhiteSpace(value)&&value==value.Trim();
    private static ExternalOrderPreviewProtectionConformanceBlocked Block(string c)=>new("EXT_PREVIEW_PROTECTION_"+c+"_BLOCKED","保護方式が必須検査を満たしていません。");
    private static ExternalOrderPreviewProtectionConformanceCancelled Cancel()=>new("EXT_PREVIEW_PROTECTION_CANCELLED","保護方式の検査を取り消しました。");
}
