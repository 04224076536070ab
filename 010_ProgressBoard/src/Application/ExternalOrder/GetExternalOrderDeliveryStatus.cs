/*
 * Looks up one external order's delivery status for an active session and returns it as a display
 * view, or as a typed refusal. GetAsync runs a fixed sequence: cancellation check, request shape,
 * capability check, reader lookup, clock read, validation of the stored record, and projection.
 * Each stage that fails stops the call and returns its own result record. Exceptions from the
 * authorizer, reader or clock are caught and become Unavailable results with distinct codes
 * instead of propagating.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ProgressBoard.Core.Session;
using ProgressBoard.Domain.ExternalOrder;

namespace ProgressBoard.Application.ExternalOrder;
public sealed record GetExternalOrderDeliveryStatusRequest(ActiveSession Session, ProgressBoard.Core.Identity.ResourceKey Scope, Guid OrderId);
/// <summary>
/// Callers tell outcomes apart by the concrete subtype; only Blocked and Unavailable carry a code
/// string.
/// </summary>
public abstract record GetExternalOrderDeliveryStatusResult;
public sealed record GetExternalOrderDeliveryStatusReady(ExternalOrderDeliveryStatusView View) : GetExternalOrderDeliveryStatusResult;
public sealed record GetExternalOrderDeliveryStatusNotFound : GetExternalOrderDeliveryStatusResult;
public sealed record GetExternalOrderDeliveryStatusBlocked(string Code) : GetExternalOrderDeliveryStatusResult;
public sealed record GetExternalOrderDeliveryStatusUnavailable(string Code) : GetExternalOrderDeliveryStatusResult;
public sealed record GetExternalOrderDeliveryStatusCancelled : GetExternalOrderDeliveryStatusResult;
public sealed class GetExternalOrderDeliveryStatusService
{
 private readonly ICapabilityAuthorizer auth;private readonly IExternalOrderDeliveryStatusReader reader;private readonly IExternalOrderServerClock clock;
 public GetExternalOrderDeliveryStatusService(ICapabilityAuthorizer auth,IExternalOrderDeliveryStatusReader reader,IExternalOrderServerClock clock){this.auth=auth??throw new ArgumentNullException(nameof(auth));this.reader=reader??throw new ArgumentNullException(nameof(reader));this.clock=clock??throw new ArgumentNullException(nameof(clock));}
 public async Task<GetExternalOrderDeliveryStatusResult> GetAsync(GetExternalOrderDeliveryStatusRequest q,CancellationToken ct)
 {
  if(ct.IsCancellationRequested)return new GetExternalOrderDeliveryStatusCancelled();
  // A session tenant that differs from the scope tenant is blocked before authorization, so the
  // reader is never queried across tenants; an empty order id is also rejected here.
  if(q==null||q.Session==null||!q.Session.IsUsable||!q.Scope.IsComplete||q.Session.Tenant!=q.Scope.Tenant||q.OrderId==Guid.Empty)return new GetExternalOrderDeliveryStatusBlocked("EXT_DELIVERY_REQUEST");
  // An authorizer exception is reported as unavailable, not as denied, so callers can distinguish
  // an outage from a refusal.
  try{if(!auth.Authorize(q.Session,q.Scope,"ExternalOrder.Read").Allowed)return new GetExternalOrderDeliveryStatusBlocked("EXT_DELIVERY_DENIED");}catch{return new GetExternalOrderDeliveryStatusUnavailable("EXT_DELIVERY_AUTH_UNAVAILABLE");}
  ExternalOrderDeliveryStatusAuthority? a;
  // The second cancellation check turns a cancellation that arrives after a successful read into
  // Cancelled; the OperationCanceledException catch must stay ahead of the general catch for that
  // to work.
  try{a=await reader.ReadAsync(q.Session.Tenant,q.Scope.Project,q.OrderId,ct);ct.ThrowIfCancellationRequested();}
  catch(OperationCanceledException){return new GetExternalOrderDeliveryStatusCancelled();}
  catch{return new GetExternalOrderDeliveryStatusUnavailable("EXT_DELIVERY_READER_UNAVAILABLE");}
  if(a==null)return new GetExternalOrderDeliveryStatusNotFound();
  DateTimeOffset now;try{now=clock.UtcNow;}catch{return new GetExternalOrderDeliveryStatusUnavailable("EXT_DELIVERY_CLOCK_UNAVAILABLE");}
  // The clock is read only after a record exists, because Exact needs it to reject timestamps
  // later than the server's current time.
  return !Exact(a,q,now)?new GetExternalOrderDeliveryStatusUnavailable("EXT_DELIVERY_AUTHORITY_INVALID"):new GetExternalOrderDeliveryStatusReady(Project(a));
 }
 /// <summary>
 /// Every check must pass, and &amp;&amp; stops at the first failure. The record must match the
 /// requested tenant, project and order, have a defined state, a positive valid version, and a
 /// zero-offset timestamp not after now. The stored projection fingerprint must equal a freshly
 /// computed one.
 /// </summary>
 private static bool Exact(ExternalOrderDeliveryStatusAuthority a,GetExternalOrderDeliveryStatusRequest q,DateTimeOffset now)=>a.TenantId==q.Session.Tenant&&a.ProjectId==q.Scope.Project&&a.OrderId==q.OrderId&&Enum.IsDefined(a.State)&&a.Version.IsValid&&a.Version.Value>0&&a.UpdatedAtUtc.Offset==TimeSpan.Zero&&a.UpdatedAtUtc<=now&&IdShape(a)&&Masked(a.MaskedRecipient)&&Safe(a.LastSafeReasonCode)&&H64(a.SourceLedgerFingerprint)&&H64(a.ProjectionFingerprint)&&Fixed(a.ProjectionFingerprint,Fingerprint(a));
 /// <summary>
 /// Draft must have neither id, PreviewReady only a non-empty notification id, and every other
 /// state both ids non-empty.
 /// </summary>
 private static bool IdShape(ExternalOrderDeliveryStatusAuthority a)=>a.State switch{ExternalOrderDeliveryState.Draft=>!a.NotificationId.HasValue&&!a.OutboxId.HasValue,ExternalOrderDeliveryState.PreviewReady=>a.NotificationId is {} x&&x!=Guid.Empty&&!a.OutboxId.HasValue,_=>a.NotificationId is {} x&&x!=Guid.Empty&&a.OutboxId is {} y&&y!=Guid.Empty};
 private static ExternalOrderDeliveryStatusView Project(ExternalOrderDeliveryStatusAuthority a)
 {var (label,sal,rev,con,ret,clo)=a.State switch{ExternalOrderDeliveryState.Draft=>("下書き",true,false,false,false,false),ExternalOrderDeliveryState.PreviewReady=>("送信内容確認済み",true,true,false,false,false),ExternalOrderDeliveryState.Queued=>("送信待ち",false,false,true,false,false),ExternalOrderDeliveryState.Dispatching=>("送信処理中",false,false,false,false,false),ExternalOrderDeliveryState.Submitted=>("送信受付済み",false,false,false,false,false),ExternalOrderDeliveryState.Sent=>("送信済み",false,false,false,false,false),ExternalOrderDeliveryState.Failed=>("送信失敗",false,false,false,true,false),ExternalOrderDeliveryState.Cancelled=>("取消済み",true,false,false,false,false),_=>("結果確認が必要",false,false,false,true,false)};
  return new ExternalOrderDeliveryStatusView(a.OrderId,a.NotificationId,a.OutboxId,a.State,a.State.ToString(),label,a.MaskedRecipient,sal,rev,con,ret,clo,a.Version,a.UpdatedAtUtc);}
 /// <summary>
 /// The hash covers a fixed domain string plus the record's fields in declared order, so renaming,
 /// reordering or adding a property changes every fingerprint and makes stored ones fail Exact.
 /// </summary>
 public static string Fingerprint(ExternalOrderDeliveryStatusAuthority a)=>Hash(new{Domain="brilevio/external-order-delivery-projection/v1",Tenant=a.TenantId.Value,Project=a.ProjectId.Value,a.OrderId,a.NotificationId,a.OutboxId,State=a.State.ToString(),Version=a.Version.Value,Aggregate=a.UpdatedAtUtc.ToUniversalTime(),a.MaskedRecipient,a.LastSafeReasonCode,a.SourceLedgerFingerprint});
 private static string Hash(object x)=>Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(x)));
 /// <summary>
 /// Accepts exactly 64 uppercase hex characters, the length and case Convert.ToHexString produces
 /// for a 32-byte SHA-256 digest; lowercase input fails.
 /// </summary>
 private static bool H64(string?x)=>x is{Length:64}&&x.All(c=>c is >= '0' and <= '9' or (>= 'A' and <= 'F'));
 private static bool Fixed(string a,string b)=>a.Length==b.Length&&CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(a),Encoding.ASCII.GetBytes(b));
 private static bool Masked(string x)=>!string.IsNullOrWhiteSpace(x)&&x.Length<=160&&!x.Contains('@')&&!x.Contains('\n')&&!x.Contains('\r');
 /// <summary>
 /// An empty string passes, since All is true on no characters; "SMTP_421" passes and "a b" fails
 /// on the space.
 /// </summary>
 private static bool Safe(string x)=>x!=null&&x.Length<=64&&x.All(c=>char.IsLetterOrDigit(c)||c is '-' or '_');
}
