/*
 * Reads one delivery-state receipt from an authority source, checks it field by field, and turns
 * it into a delivery status authority. The reader returns null when the source has no receipt. It
 * throws the authority exception when any check fails, including when the receipt's own
 * fingerprint differs from a SHA-256 hash recomputed over its other fields. A receipt that passes
 * is copied into the status record, whose projection fingerprint is then filled in by the status
 * service.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ProgressBoard.Core.Identity;
using ProgressBoard.Domain.Common;
using ProgressBoard.Domain.ExternalOrder;

namespace ProgressBoard.Application.ExternalOrder;

/// <summary>
/// Raw receipt from the source; AuthorityFingerprint must equal Fingerprint() over all other
/// fields.
/// </summary>
public sealed record ExternalOrderDeliveryProjectionSourceReceipt(
 TenantId TenantId,ResourceId ProjectId,Guid OrderId,Guid? NotificationId,Guid? OutboxId,
 ExternalOrderDeliveryState State,EntityVersion Version,DateTimeOffset UpdatedAtUtc,
 string MaskedRecipient,string SafeReasonCode,string SourceLedgerKind,
 long SourceLedgerVersion,string SourceLedgerFingerprint,string AuthorityFingerprint);
/// <summary>
/// Carries a fixed message, so no receipt content leaks into the error.
/// </summary>
public sealed class ExternalOrderDeliveryProjectionAuthorityException:Exception
{public ExternalOrderDeliveryProjectionAuthorityException():base("External order delivery projection authority is unavailable."){}}
public sealed class ExternalOrderDeliveryStatusProjectionReader:IExternalOrderDeliveryStatusReader
{
 private readonly IExternalOrderDeliveryProjectionAuthoritySource _source;
 public ExternalOrderDeliveryStatusProjectionReader(IExternalOrderDeliveryProjectionAuthoritySource source)=>_source=source??throw new ArgumentNullException(nameof(source));
 /// <summary>
 /// Null means no receipt exists; a receipt that fails validation throws instead.
 /// </summary>
 public async Task<ExternalOrderDeliveryStatusAuthority?> ReadAsync(TenantId tenantId,ResourceId projectId,Guid orderId,CancellationToken ct)
 {var r=await _source.ReadAsync(tenantId,projectId,orderId,ct);ct.ThrowIfCancellationRequested();if(r is null)return null;
 if(!Exact(r,tenantId,projectId,orderId))throw new ExternalOrderDeliveryProjectionAuthorityException();
 // The record is built with an empty fingerprint first because the status service's fingerprint is
 // computed from the finished record; `with` then sets it.
 var v=new ExternalOrderDeliveryStatusAuthority(r.TenantId,r.ProjectId,r.OrderId,r.NotificationId,r.OutboxId,r.State,r.Version,r.UpdatedAtUtc,$"{r.MaskedRecipient}",$"{r.SafeReasonCode}",$"{r.SourceLedgerFingerprint}","");return v with{ProjectionFingerprint=GetExternalOrderDeliveryStatusService.Fingerprint(v)};}
 /// <summary>
 /// The receipt must echo the requested keys exactly, the order id must not be empty, the version
 /// must be valid and positive, and the timestamp must be in UTC (offset zero). The ledger kind
 /// must be one of four names, and both fingerprints must be 64 uppercase hex characters.
 /// </summary>
 private static bool Exact(ExternalOrderDeliveryProjectionSourceReceipt r,TenantId t,ResourceId p,Guid o)=>r.TenantId==t&&r.ProjectId==p&&r.OrderId==o&&o!=Guid.Empty&&Enum.IsDefined(r.State)&&r.Version.IsValid&&r.Version.Value>0&&r.UpdatedAtUtc.Offset==TimeSpan.Zero&&Shape(r)&&Masked(r.MaskedRecipient)&&Safe(r.SafeReasonCode)&&r.SourceLedgerKind is "Order"or "Queue"or "GatewayResult"or "Reconciliation"&&r.SourceLedgerVersion>0&&H64(r.SourceLedgerFingerprint)&&H64(r.AuthorityFingerprint)&&Fixed(r.AuthorityFingerprint,Fingerprint(r));
 /// <summary>
 /// Draft carries no ids, PreviewReady only a non-empty notification id, and every other state both
 /// non-empty ids.
 /// </summary>
 private static bool Shape(ExternalOrderDeliveryProjectionSourceReceipt r)=>r.State switch{ExternalOrderDeliveryState.Draft=>r.NotificationId is null&&r.OutboxId is null,ExternalOrderDeliveryState.PreviewReady=>r.NotificationId is {}id&&id!=Guid.Empty&&r.OutboxId is null,_=>r.NotificationId is {}id&&id!=Guid.Empty&&r.OutboxId is {}oid&&oid!=Guid.Empty};
 /// <summary>
 /// The schema tag is part of the hashed object, so changing it or the field set changes every
 /// fingerprint. AuthorityFingerprint is left out so it can be checked against this hash.
 /// </summary>
 public static string Fingerprint(ExternalOrderDeliveryProjectionSourceReceipt r)=>Hash(new{Schema="brilevio/external-order-delivery-source/v1",TenantId=r.TenantId.Value,ProjectId=r.ProjectId.Value,r.OrderId,r.NotificationId,r.OutboxId,State=r.State.ToString(),Version=r.Version.Value,UpdatedAtUtc=r.UpdatedAtUtc.ToUniversalTime(),r.MaskedRecipient,r.SafeReasonCode,r.SourceLedgerKind,r.SourceLedgerVersion,r.SourceLedgerFingerprint});
 /// <summary>
 /// Hashes the JSON form of the object; ToHexString yields 64 uppercase hex characters, matching
 /// H64.
 /// </summary>
 private static string Hash(object x)=>Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(x)));
 /// <summary>
 /// Only uppercase A-F passes, so lowercase hex is rejected.
 /// </summary>
 private static bool H64(string?x)=>x is not null&&x.Length==64&&x.All(c=>c is >='0'and<='9'or >='A'and<='F');
 /// <summary>
 /// The length check comes first; the compare itself then takes the same time whichever byte
 /// differs.
 /// </summary>
 private static bool Fixed(string a,string b)=>a.Length==b.Length&&CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(a),Encoding.ASCII.GetBytes(b));
 /// <summary>
 /// Rejects blank values, more than 160 characters, '@', or line breaks.
 /// </summary>
 private static bool Masked(string?x)=>!string.IsNullOrWhiteSpace(x)&&x.Length<=160&&!x.Contains('@')&&!x.Contains('\r')&&!x.Contains('\n');
 /// <summary>
 /// At most 64 letters, digits, '-' or '_'; an empty code passes.
 /// </summary>
 private static bool Safe(string?x)=>x is not null&&x.Length<=64&&x.All(c=>char.IsLetterOrDigit(c)||c is '-'or '_');
}
