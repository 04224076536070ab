/*
 * Gates a legacy migration dry run by checking cancellation, the session and the project scope,
 * authorizing Project.Read, and reading the source snapshot. It verifies both payloads against
 * their SHA-256 hashes and only then passes the bytes to the downstream authorized dry-run
 * service. Each failure becomes one of four fixed results (denied, invalid, unavailable or
 * cancelled) instead of an exception.
 */
using ProgressBoard.Core.Identity;
using ProgressBoard.Domain.Common;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ProgressBoard.Core.Session;
namespace ProgressBoard.Application.Migration 
{
public sealed record LegacyMigrationSourceDryRunRequest(ActiveSession Session, ResourceKey ProjectScope, OperationId OperationId);
public sealed class LegacyMigrationSourceDryRunService
{
 readonly ICapabilityAuthorizer authorizer; readonly ILegacyMigrationSourceAuthorityReader source; readonly LegacyMigrationDryRunAuthorizedService downstream;
 public LegacyMigrationSourceDryRunService(ICapabilityAuthorizer authorizer,ILegacyMigrationSourceAuthorityReader source,LegacyMigrationDryRunAuthorizedService downstream){ this.authorizer=authorizer??throw new ArgumentNullException(nameof(authorizer)); this.source=source??throw new ArgumentNullException(nameof(source)); this.downstream=downstream??throw new ArgumentNullException(nameof(downstream));}
 /// <summary>
 /// Checks run cheapest first, so the authorizer and source are never called for an incomplete
 /// scope or for a session whose tenant differs from the scope's tenant. An authorizer exception
 /// maps to Unavailable rather than Deny. Any non-cancellation exception from the source read or
 /// the downstream call also becomes Unavailable.
 /// </summary>
 public async Task<LegacyMigrationDryRunResult> ExecuteAsync(LegacyMigrationSourceDryRunRequest request,CancellationToken ct)
 { if(ct.IsCancellationRequested) return Cancel(); if(request is null||request.Session is null||!request.Session.IsUsable) return Deny(); if(!request.ProjectScope.IsComplete||request.Session.Tenant!=request.ProjectScope.Tenant||!request.OperationId.IsValid) return Deny(); AuthorizationDecision d; try{d=authorizer.Authorize(request.Session,request.ProjectScope,"Project.Read");} catch{return Unavailable();} if(!d.Allowed) return Deny(); try{var r=await source.ReadAsync(ct); if(r.Status==LegacyMigrationSourceAuthorityStatus.Cancelled)return Cancel(); if(r.Status!=LegacyMigrationSourceAuthorityStatus.Ready||r.Snapshot is null) return r.Status==LegacyMigrationSourceAuthorityStatus.Unavailable?Unavailable():Invalid(); var b=r.Snapshot.BoardDataJson;var p=r.Snapshot.ProgressStepSettingsJson; if(!Canonical(r.Snapshot.BoardDataHash)||!Canonical(r.Snapshot.ProgressStepSettingsHash)||Hash(b)!=r.Snapshot.BoardDataHash||Hash(p)!=r.Snapshot.ProgressStepSettingsHash) return Invalid(); return await downstream.ExecuteAsync(new LegacyMigrationDryRunAuthorizedRequest(b,p,request.Session,request.ProjectScope,request.OperationId),ct);} 
 catch(OperationCanceledException){return Cancel();} catch{return Unavailable();}}
 /// <summary>
 /// Accepts exactly 64 uppercase hex digits, the length of a 32-byte SHA-256 digest written in hex,
 /// so a lowercase hash such as one starting "ab" is rejected as Invalid.
 /// </summary>
 static bool Canonical(string h)=>h!=null&&h.Length==64&&h.All(c=>char.IsDigit(c)||(c>='A'&&c<='F'));
 /// <summary>
 /// Convert.ToHexString emits uppercase hex, the form Canonical requires, so the ordinal !=
 /// comparison in ExecuteAsync can match a stored hash.
 /// </summary>
 static string Hash(byte[] b)=>Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(b));
 static LegacyMigrationDryRunResult Deny()=>new LegacyMigrationDryRunAccessDenied("MIGRATION_SOURCE_ACCESS_DENIED", "移行元の事前確認を利用できません。");
 static LegacyMigrationDryRunResult Invalid()=>new LegacyMigrationDryRunValidationFailed("MIGRATION_SOURCE_INVALID", "移行元を安全に固定できません。");
 static LegacyMigrationDryRunResult Unavailable()=>new LegacyMigrationDryRunAuthorityUnavailable("MIGRATION_SOURCE_UNAVAILABLE", "移行元を安全に読み取れません。");
 static LegacyMigrationDryRunResult Cancel()=>new LegacyMigrationDryRunCancelled("MIGRATION_SOURCE_CANCELLED", "移行元の読取りを取り消しました。");
}
}
