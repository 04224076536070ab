/*
 * Gates activation of the external-order panel behind a fixed sequence of checks before handing
 * off to runtime composition. ActivateAsync validates the request, asks the authorizer for the
 * activation capability, and reads the server clock. It then verifies the receipt against the
 * options, the scope and a recomputed SHA-256 fingerprint, checks the runtime request, reserves
 * the operation id and composes the runtime. Every failure returns a not-active result with a
 * prefixed code instead of throwing. One lock guards both the shutdown flag and the set of used
 * operation ids.
 */
namespace ProgressBoard.Views.ExternalOrder;

using System.Security.Cryptography;
using System.Text.Json;
using ProgressBoard.Application.ExternalOrder;
using ProgressBoard.Core.Identity;
using ProgressBoard.Core.Session;
using ProgressBoard.Domain.Common;
using ProgressBoard.Infrastructure.ExternalOrder;

public sealed record ExternalOrderPanelHostActivationRequest(
 ActiveSession Session,ResourceKey ProjectScope,
 ExternalOrderAuthorityServiceRuntimeRequest RuntimeRequest,
 ExternalOrderPanelActivationOptions Options,
 ExternalOrderPanelActivationReceipt Receipt,
 OperationId OperationId);

public abstract record ExternalOrderPanelHostActivationResult;
public sealed record ExternalOrderPanelHostNotActive(string Code)
 : ExternalOrderPanelHostActivationResult;
/// <summary>
/// Owns the ready runtime, so disposing this result disposes that runtime.
/// </summary>
public sealed record ExternalOrderPanelHostActive(ExternalOrderPanelRuntimeReady Runtime)
 : ExternalOrderPanelHostActivationResult,IAsyncDisposable
{
 public ValueTask DisposeAsync()=>Runtime.DisposeAsync();
}

public sealed class ExternalOrderPanelHostActivation(
 ExternalOrderPanelRuntimeComposition runtime,ICapabilityAuthorizer authorizer,
 IExternalOrderServerClock clock):IAsyncDisposable
{
 public const string Capability="ExternalOrder.Panel.Activate";
 const string App="ProgressBoard",Screen="PM-EXT";
 readonly ExternalOrderPanelRuntimeComposition runtime=
  runtime ?? throw new ArgumentNullException(nameof(runtime));
 readonly ICapabilityAuthorizer authorizer=
  authorizer ?? throw new ArgumentNullException(nameof(authorizer));
 readonly IExternalOrderServerClock clock=
  clock ?? throw new ArgumentNullException(nameof(clock));
 bool shutdown;
 readonly object gate=new();
 /// <summary>
 /// Operation ids already accepted. Ids are never removed, so each id can pass reservation at most
 /// once per instance, even if composition then fails.
 /// </summary>
 readonly HashSet<string> operations=new(StringComparer.Ordinal);
 public async ValueTask<ExternalOrderPanelHostActivationResult>
  ActivateAsync(ExternalOrderPanelHostActivationRequest request,CancellationToken ct)
 {
  if(ct.IsCancellationRequested) return No("CANCELLED");
  // The scope must be complete, name the project itself as the resource, and belong to the
  // session's tenant.
  if(request?.Session is null||!request.Session.IsUsable
   ||!request.ProjectScope.IsComplete||
   request.ProjectScope.Project!=request.ProjectScope.Resource
   ||request.Session.Tenant!=request.ProjectScope.Tenant
   ||request.RuntimeRequest is null||request.Options is null
   ||request.Receipt is null||!request.OperationId.IsValid)
    return No("INVALID");
  // Early exit before calling the authorizer. Shutdown is checked again before reserving the id
  // because it can be set while authorization and the clock read run.
  lock(gate) if(shutdown) return No("SHUTDOWN");
  AuthorizationDecision decision;
  try
  {
   decision=authorizer.Authorize(request.Session,
    request.ProjectScope,Capability);
  }catch
  {
   // Any exception from the authorizer is reported as unavailable, not as a denial.
   return No("AUTHORITY_UNAVAILABLE");
  }
  // A decision whose Allowed flag disagrees with its reason is unusable. Allowed true with a
  // non-None reason, Allowed false with None, or an undefined reason all give
  // AUTHORITY_UNAVAILABLE.
  if(!Enum.IsDefined(decision.Reason)||
   decision.Allowed!=(decision.Reason==DenyReason.None))
   return No("AUTHORITY_UNAVAILABLE");
  if(!decision.Allowed) return No("DENIED");
  DateTimeOffset now;
  try{now=clock.UtcNow;}catch{return No("CLOCK_UNAVAILABLE");}
  var o=request.Options;var r=request.Receipt;
  // The receipt must match the options and scope field by field, use zero-offset times, be
  // current, and live at most 15 minutes. Issued 10:00 and expiring 10:15 passes at 10:05, while
  // an expiry of 10:16 fails. Hash runs first and && short-circuits, so a malformed fingerprint
  // fails here instead of making FromHexString throw.
  if(!(o.Enabled&&o.ApplicationId==App&&o.ScreenId==Screen
   &&Text(o.SchemaVersion)&&Text(o.CapabilityVersion)
   &&r.TenantId==request.ProjectScope.Tenant
   &&r.ProjectId==request.ProjectScope.Project
   &&r.ApplicationId==o.ApplicationId
   &&r.ScreenId==o.ScreenId&&r.SchemaVersion==o.SchemaVersion
   &&r.CapabilityVersion==o.CapabilityVersion
   &&Utc(r.IssuedAtUtc)&&Utc(r.ExpiresAtUtc)
   &&r.IssuedAtUtc<=now&&now<r.ExpiresAtUtc
   &&r.ExpiresAtUtc>r.IssuedAtUtc
   &&r.ExpiresAtUtc-r.IssuedAtUtc<=TimeSpan.FromMinutes(15)
   &&Hash(r.Fingerprint)
   &&CryptographicOperations.FixedTimeEquals(
     Convert.FromHexString(r.Fingerprint),Convert.FromHexString(Fingerprint(r)))))
   return No("RECEIPT_INVALID");
  var source=request.RuntimeRequest;
  // The runtime request must carry the same session and scope that were authorized, so composition
  // runs only for the checked project.
  if(source.Session!=request.Session
   ||source.ProjectScope!=request.ProjectScope
   ||source.StoreOptions is null||source.StoreAuthorityReceipt is null)
   return No("RUNTIME_REQUEST_INVALID");
  lock(gate)
  {
   if(shutdown) return No("SHUTDOWN");
   // Add returns false for an id already seen, rejecting repeated or concurrent activations with
   // the same id.
   if(!operations.Add(request.OperationId.Value))
    return No("OPERATION_CONFLICT");
  }
  ExternalOrderPanelRuntimeResult result;
  try{result=await runtime.ComposeAsync(source,ct);}
  catch{return No("RUNTIME_UNAVAILABLE");}
  return result is ExternalOrderPanelRuntimeReady ready
   ?new ExternalOrderPanelHostActive(ready):No("RUNTIME_NOT_READY");
 }
 public ValueTask DisposeAsync()
 {
  // Only blocks later activations; calls already past the second shutdown check run to completion.
  lock(gate)shutdown=true;
  return ValueTask.CompletedTask;
 }
 /// <summary>
 /// Writes the receipt fields as JSON in a fixed key order with UTC times and hashes the UTF-8
 /// bytes with SHA-256. The result is 64 uppercase hex characters, the form Hash accepts.
 /// </summary>
 public static string Fingerprint(ExternalOrderPanelActivationReceipt r)
 {
  using var stream=new MemoryStream();
  // Disposing the writer flushes it before the stream bytes are read.
  using(var j=new Utf8JsonWriter(stream))
  {
   j.WriteStartObject();
   j.WriteString("schema","brilevio/external-order-panel-activation/v1");
   j.WriteString("tenant",r.TenantId.Value);
   j.WriteString("project",r.ProjectId.Value);
   j.WriteString("application",r.ApplicationId);
   j.WriteString("screen",r.ScreenId);
   j.WriteString("activationSchema",r.SchemaVersion);
   j.WriteString("capabilityVersion",r.CapabilityVersion);
   j.WriteString("issued",r.IssuedAtUtc.UtcDateTime);
   j.WriteString("expires",r.ExpiresAtUtc.UtcDateTime);
   j.WriteEndObject();
  }
  return Convert.ToHexString(SHA256.HashData(stream.ToArray()));
 }
 /// <summary>
 /// Rejects blank values and values with surrounding whitespace, such as " v1".
 /// </summary>
 private static bool Text(string x)=>!string.IsNullOrWhiteSpace(x)&&x==x.Trim();
 /// <summary>
 /// Uppercase only, so a lowercase fingerprint fails even if its digest matches.
 /// </summary>
 private static bool Hash(string x)=>x?.Length==64&&x.All(
  c=>c is>='0' and<='9' or>='A' and<='F');
 /// <summary>
 /// A +09:00 value fails even when it denotes the same instant.
 /// </summary>
 private static bool Utc(DateTimeOffset x)=>x.Offset==TimeSpan.Zero;
 /// <summary>
 /// For example, No("DENIED") yields EXT_PANEL_HOST_DENIED.
 /// </summary>
 private static ExternalOrderPanelHostNotActive No(string c)=>new("EXT_PANEL_HOST_"+c);
}
