/*
 * Turns one handoff (a request plus its receipt) into an immutable new-project actor context, or
 * into a denial code. ReauthorizeAsync fetches the handoff through the injected delegate and runs
 * TryValidate against a single reading of the clock, the process binary hash and the Windows SID
 * fingerprint. It then records the request/nonce pair in an instance-wide set under a lock, so a
 * handoff can be accepted only once per provider instance. Only after that does it build the
 * context, using the receipt's fields alone.
 */
using System.Security.Cryptography;
using System.Text;
using LandeRia.Wpf;
using BriveNix.Core;
using ProgressBoard.Application.Folder;
using ProgressBoard.Core.Identity;
namespace ProgressBoard.Infrastructure.Auth;
/// <summary>檔案庫可移動 per-request 與單次 use receipt 後，重新型別化/檢查/驗證/原子消耗成 immutable 請求脈絡。</summary>
public sealed class CommonLoginNewProjectActorContextProvider(Func<CancellationToken,ValueTask<ProjectManagementActorHandoff>> receive,Func<DateTimeOffset>? clock=null,Func<string>? currentBinaryHash=null,Func<string>? currentSidFingerprint=null):INewProjectActorContextProvider
{private readonly Func<CancellationToken,ValueTask<ProjectManagementActorHandoff>> receive=receive??throw new ArgumentNullException(nameof(receive));private readonly Func<DateTimeOffset> clock=clock??(()=>DateTimeOffset.UtcNow);private readonly Func<string> currentBinaryHash=currentBinaryHash??CurrentBinaryHash;private readonly Func<string> currentSidFingerprint=currentSidFingerprint??CurrentSidFingerprint;private readonly HashSet<string> consumed=new(StringComparer.Ordinal);private readonly object consumedGate=new();
 /// <summary>
 /// Any failure while fetching becomes a denial, never an exception to the caller. The replay key
 /// is recorded only after every validation check has passed.
 /// </summary>
 public async ValueTask<NewProjectActorResolution> ReauthorizeAsync(CancellationToken cancellationToken)
 {ProjectManagementActorHandoff handoff;
  // Cancellation and every other exception from the delegate both map to AUTHORITY_UNAVAILABLE, so
  // callers cannot tell them apart.
  try{handoff=await receive(cancellationToken);}
  catch(OperationCanceledException) when(cancellationToken.IsCancellationRequested){return NewProjectActorResolution.Deny("AUTHORITY_UNAVAILABLE");}
  catch{return NewProjectActorResolution.Deny("AUTHORITY_UNAVAILABLE");}
  // A null handoff, for example from the unavailable receipt source, is denied before any field is
  // read.
  if(handoff is null)return NewProjectActorResolution.Deny("FOLDER_ACTOR_UNAVAILABLE");var receipt=handoff.Receipt;if(!TryValidate(handoff,clock(),currentBinaryHash(),currentSidFingerprint(),out var denied))return NewProjectActorResolution.Deny(denied);
  // HashSet is not thread-safe, so the lock serialises concurrent calls. With the "N" format a
  // Guid becomes 32 hex digits without hyphens, which gives keys such as "<32 hex>:<32 hex>".
  var consumeKey=handoff.Request.RequestId.ToString("N")+":"+handoff.Request.Nonce.ToString("N");lock(consumedGate)if(!consumed.Add(consumeKey))return NewProjectActorResolution.Deny("HANDOFF_REPLAYED");
  var context=new NewProjectActorContext(new TenantId(receipt.TenantId),new UserId(receipt.UserId),receipt.DeviceId,receipt.SessionGeneration,receipt.DeviceGeneration,receipt.AuthorityVersion,receipt.IssuedAtUtc,receipt.ExpiresAtUtc,receipt.ReceiptFingerprint);
  return context.IsUsable?NewProjectActorResolution.Allow(context):NewProjectActorResolution.Deny("HANDOFF_INVALID");
 }
 /// <summary>
 /// Checks run from cheapest to most costly, and the first failing check sets the code. The binding
 /// check ties every request field to the receipt, so later checks need only look at the receipt.
 /// </summary>
 private static bool TryValidate(ProjectManagementActorHandoff handoff,DateTimeOffset now,string binaryHash,string sidFingerprint,out string code)
 {var request=handoff.Request;var receipt=handoff.Receipt;
  // A receipt that reports "OK" yet is unusable at now is mapped to HANDOFF_INVALID, so a denial
  // never carries "OK".
  if(!receipt.IsUsable(now)){code=receipt.DecisionCode is "OK"?"HANDOFF_INVALID":receipt.DecisionCode;return false;}
  // A RequestedAtUtc later than the injected clock's now is treated as malformed.
  if(request.RequestId==Guid.Empty||request.Nonce==Guid.Empty||string.IsNullOrWhiteSpace(request.SessionHandle)||!CanonicalHash(request.TargetBinarySha256)||!CanonicalHash(request.WindowsSidFingerprint)||request.RequestedAtUtc>now){code="HANDOFF_INVALID";return false;}
  if(request.TenantId!=receipt.TenantId||request.UserId!=receipt.UserId||request.DeviceId!=receipt.DeviceId||request.SessionGeneration!=receipt.SessionGeneration||request.DeviceGeneration!=receipt.DeviceGeneration||request.RequestId!=receipt.RequestId||request.Nonce!=receipt.Nonce||!string.Equals(request.AppKey,receipt.AppKey,StringComparison.Ordinal)||!string.Equals(request.TargetBinarySha256,receipt.TargetBinarySha256,StringComparison.Ordinal)||!string.Equals(request.WindowsSidFingerprint,receipt.WindowsSidFingerprint,StringComparison.Ordinal)){code="HANDOFF_BINDING_MISMATCH";return false;}
  // A failed lookup of the current binary returns "", which cannot equal the 64-character hash
  // already required of the receipt. The result is a mismatch denial.
  if(!string.Equals(receipt.TargetBinarySha256,binaryHash,StringComparison.Ordinal)){code="HANDOFF_TARGET_BINARY_MISMATCH";return false;}
  if(!string.Equals(receipt.WindowsSidFingerprint,sidFingerprint,StringComparison.Ordinal)){code="HANDOFF_WINDOWS_SID_MISMATCH";return false;}
  // The fingerprint is recomputed from the receipt's own fields, so changing any single field
  // makes the stored ReceiptFingerprint fail.
  var expected=ProjectManagementActorReceipt.Fingerprint(receipt.TenantId,receipt.UserId,receipt.DeviceId,receipt.SessionGeneration,receipt.DeviceGeneration,receipt.AppKey,receipt.Use,receipt.IssuedAtUtc,receipt.ExpiresAtUtc,receipt.AuthorityVersion,receipt.RequestId,receipt.Nonce,receipt.TargetBinarySha256,receipt.WindowsSidFingerprint);
  if(!string.Equals(expected,receipt.ReceiptFingerprint,StringComparison.Ordinal)){code="HANDOFF_FINGERPRINT_INVALID";return false;}
  code="OK";return true;
 }
 /// <summary>
 /// Accepts only 64 uppercase hex characters, the length of a SHA-256 digest. Lowercase input is
 /// rejected, which matches the output of Convert.ToHexString.
 /// </summary>
 private static bool CanonicalHash(string value)=>value is not null&&value.Length==64&&value.All(c=>(c>='0'&&c<='9')||(c>='A'&&c<='F'));
 private static string CurrentBinaryHash() {try{var path=Environment.ProcessPath;return string.IsNullOrWhiteSpace(path)||!File.Exists(path)?"":AuthenticatedAppLauncher.BinaryHash(path);}catch{return "";}}
 /// <summary>
 /// Hashes the SID's UTF-8 bytes with SHA-256 into 64 uppercase hex characters, the same shape
 /// CanonicalHash demands of the request.
 /// </summary>
 private static string CurrentSidFingerprint() {try{var sid=System.Security.Principal.WindowsIdentity.GetCurrent().User?.Value;return string.IsNullOrWhiteSpace(sid)?"":Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(sid)));}catch{return "";}}}
