/*
 * Checks protection receipts for external-order preview artifacts and provides a lease that
 * exposes a receipt and stager until it is disposed. The authority recomputes a SHA-256
 * fingerprint over every receipt field except ReceiptFingerprint and compares it in fixed time
 * with the stored one. IsValid also requires matching tenant and project, fixed schema, purpose
 * and algorithm strings, all encryption and restriction flags set, and no plaintext fallback. The
 * lease runs its release callback at most once.
 */
using System.Security.Cryptography;
using System.Text.Json;
using ProgressBoard.Core.Identity;
using ProgressBoard.Core.Session;
using ProgressBoard.Domain.Common;

namespace ProgressBoard.Application.ExternalOrder;

public sealed record ExternalOrderPreviewProtectionReceipt(string SchemaVersion,TenantId TenantId,ResourceId ProjectId,string Purpose,string Algorithm,string ProtectionVersion,string KeyVersion,string PolicyVersion,DateTimeOffset IssuedAtUtc,DateTimeOffset ExpiresAtUtc,bool MainEncrypted,bool WalEncrypted,bool JournalEncrypted,bool TempEncrypted,bool BackupEncrypted,bool AclRestricted,bool IsKeySeparated,bool PlaintextFallbackUsed,string ReceiptFingerprint,OperationId ConformanceOperationId=default,string EvidenceFingerprint="",string AuthorityVersion="");
public static class ExternalOrderPreviewProtectionAuthority
{
 /// <summary>
 /// Value tuples keep their items in fields, so without IncludeFields the tuple would serialize as
 /// an empty object and every receipt would hash alike.
 /// </summary>
 private static readonly JsonSerializerOptions FingerprintOptions=new(){IncludeFields=true};
 /// <summary>
 /// Times are converted to UTC so one instant written with different offsets hashes the same;
 /// ToHexString returns uppercase hex, the only form Hash accepts.
 /// </summary>
 public static string Fingerprint(ExternalOrderPreviewProtectionReceipt r){var v=(r.SchemaVersion,r.TenantId.Value,r.ProjectId.Value,r.Purpose,r.Algorithm,r.ProtectionVersion,r.KeyVersion,r.PolicyVersion,r.IssuedAtUtc.ToUniversalTime(),r.ExpiresAtUtc.ToUniversalTime(),r.MainEncrypted,r.WalEncrypted,r.JournalEncrypted,r.TempEncrypted,r.BackupEncrypted,r.AclRestricted,r.IsKeySeparated,r.PlaintextFallbackUsed,r.ConformanceOperationId.Value,r.EvidenceFingerprint,r.AuthorityVersion);return Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(v,FingerprintOptions)));}
 /// <summary>
 /// Hash runs before FromHexString, so a malformed fingerprint returns false instead of throwing.
 /// For example, issued 10:00 and expiring 10:15 passes at 10:05, but an expiry of 10:16 exceeds
 /// the 15-minute limit.
 /// </summary>
 public static bool IsValid(ExternalOrderPreviewProtectionReceipt r,ActiveSession s,ResourceKey k,DateTimeOffset now){return r is not null&&r.SchemaVersion=="brilevio/external-order-preview-protection/v1"&&r.TenantId==s.Tenant&&r.ProjectId==k.Project&&r.Purpose=="ExternalOrder.PreviewArtifact"&&r.Algorithm=="AES-256-GCM"&&Text(r.ProtectionVersion)&&Text(r.KeyVersion)&&Text(r.PolicyVersion)&&r.IssuedAtUtc<=now&&r.ExpiresAtUtc>now&&r.ExpiresAtUtc>r.IssuedAtUtc&&r.ExpiresAtUtc-r.IssuedAtUtc<=TimeSpan.FromMinutes(15)&&r.MainEncrypted&&r.WalEncrypted&&r.JournalEncrypted&&r.TempEncrypted&&r.BackupEncrypted&&r.AclRestricted&&r.IsKeySeparated&&!r.PlaintextFallbackUsed&&Hash(r.ReceiptFingerprint)&&CryptographicOperations.FixedTimeEquals(Convert.FromHexString(r.ReceiptFingerprint),Convert.FromHexString(Fingerprint(r)));}
 /// <summary>
 /// Text rejects values with leading or trailing whitespace; Hash allows exactly 64 characters of
 /// digits or uppercase A–F.
 /// </summary>
 private static bool Text(string? v)=>!string.IsNullOrWhiteSpace(v)&&v==v.Trim();private static bool Hash(string v)=>v.Length==64&&v.All(c=>char.IsAsciiHexDigit(c)&&(char.IsDigit(c)||char.IsUpper(c)));
}
public sealed record ExternalOrderPreviewConformanceAuthoritySnapshot(string AuthorityVersion,ExternalOrderPreviewProtectionConformanceReceipt Receipt);
public abstract class ExternalOrderPreviewRuntimeResult{}
public sealed class ExternalOrderPreviewRuntimeNotReady(string code,string safeMessage):ExternalOrderPreviewRuntimeResult{public string Code{get;}=code;public string SafeMessage{get;}=safeMessage;}
public sealed class ExternalOrderPreviewRuntimeLease:ExternalOrderPreviewRuntimeResult,IExternalOrderProtectedPreviewStagerLease,IAsyncDisposable
{
 private readonly ExternalOrderPreviewProtectionReceipt receipt;
 private readonly IExternalOrderPreviewArtifactStager stager;
 private readonly Func<ValueTask> release;
 /// <summary>
 /// Zero while live, one after disposal.
 /// </summary>
 private int disposed;
 internal ExternalOrderPreviewRuntimeLease(ExternalOrderPreviewProtectionReceipt receipt,IExternalOrderPreviewArtifactStager stager,Func<ValueTask> release){this.receipt=receipt;this.stager=stager;this.release=release;}
 /// <summary>
 /// Both getters throw once the lease is disposed.
 /// </summary>
 public ExternalOrderPreviewProtectionReceipt Receipt=>Volatile.Read(ref disposed)==0?receipt:throw new ObjectDisposedException(nameof(ExternalOrderPreviewRuntimeLease));
 public IExternalOrderPreviewArtifactStager Stager=>Volatile.Read(ref disposed)==0?stager:throw new ObjectDisposedException(nameof(ExternalOrderPreviewRuntimeLease));
 /// <summary>
 /// Exchange lets only the first of several DisposeAsync calls, even concurrent ones, invoke
 /// release.
 /// </summary>
 public async ValueTask DisposeAsync(){if(Interlocked.Exchange(ref disposed,1)==0)await release();}
}
