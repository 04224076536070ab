/*
 * Builds a shared, reference-counted preview runtime lease for an authorized session and scope.
 * ComposeAsync checks cancellation and scope and asks the authorizer. It then acquires a
 * protection grant and validates its receipt, first with the protection authority and then against
 * a conformance snapshot read separately. Only after that does it reuse or create a cache entry
 * keyed by the receipt fingerprint. Each lease's release callback decrements that entry's count,
 * and the last release removes the entry and disposes its grant. DisposeAsync only raises a
 * shutdown flag that later compose calls check.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using ProgressBoard.Application.ExternalOrder;
using ProgressBoard.Core.Identity;
using ProgressBoard.Core.Session;

namespace ProgressBoard.Infrastructure.ExternalOrder;

public sealed class ExternalOrderPreviewRuntimeComposition : IAsyncDisposable
{
    private readonly IExternalOrderPreviewProtectionProvider provider;
    private readonly IExternalOrderPreviewConformanceReceiptAuthority conformanceAuthority;
    private readonly ICapabilityAuthorizer authorizer;
    private readonly IExternalOrderServerClock clock;
    /// <summary>
    /// One entry per receipt fingerprint, shared by every lease for that fingerprint; keys compare
    /// ordinally.
    /// </summary>
    private readonly ConcurrentDictionary<string, Entry> cache = new(StringComparer.Ordinal);
    /// <summary>
    /// 0 while running, 1 after DisposeAsync; it is read with Volatile so a flag set on another
    /// thread is observed.
    /// </summary>
    private int shutdown;
    public ExternalOrderPreviewRuntimeComposition(
        IExternalOrderPreviewProtectionProvider provider,
        IExternalOrderPreviewConformanceReceiptAuthority conformanceAuthority,
        ICapabilityAuthorizer authorizer,
        IExternalOrderServerClock clock)
    {
        this.provider = provider ?? throw new ArgumentNullException(nameof(provider));
        this.conformanceAuthority = conformanceAuthority ?? throw new ArgumentNullException(nameof(conformanceAuthority));
        this.authorizer = authorizer ?? throw new ArgumentNullException(nameof(authorizer));
        this.clock = clock ?? throw new ArgumentNullException(nameof(clock));
    }

    public async ValueTask<ExternalOrderPreviewRuntimeResult> ComposeAsync(ActiveSession session, ResourceKey scope, CancellationToken ct)
    {
        if (ct.IsCancellationRequested || Volatile.Read(ref shutdown) != 0) return No("CANCELLED");
        // The session's tenant must equal the scope's tenant as well as the scope being complete.
        if (session is null || !session.IsUsable || !scope.IsComplete || session.Tenant != scope.Tenant)
            return No("SCOPE_INVALID");
        ProgressBoard.Core.Session.AuthorizationDecision decision;
        try { decision = authorizer.Authorize(session, scope, "ExternalOrder.Preview"); }
        catch { return No("AUTHORITY_UNAVAILABLE"); }
        // An inconsistent decision counts as an unavailable authority rather than a denial:
        // Allowed true with a deny reason, or an undefined reason, returns AUTHORITY_UNAVAILABLE.
        if (!Enum.IsDefined(decision.Reason) || decision.Allowed != (decision.Reason == DenyReason.None))
            return No("AUTHORITY_UNAVAILABLE");
        if (!decision.Allowed) return No("DENIED");
        IExternalOrderPreviewProtectionGrant? grant = null;
        try
        {
            grant = await provider.AcquireAsync(session, scope, ct);
            ct.ThrowIfCancellationRequested();
            if (grant is null) return No("PROVIDER_UNAVAILABLE");
            var receipt = grant.Receipt;
            if (!ExternalOrderPreviewProtectionAuthority.IsValid(receipt, session, scope, clock.UtcNow))
            {
                await grant.DisposeAsync();
                return No("PROTECTION_INVALID");
            }
            // The conformance check must come from an object other than the grant provider. The
            // receipt's evidence fingerprint must be 64 uppercase hex characters, which also lets
            // ConformanceExact decode it.
            if (ReferenceEquals(provider, conformanceAuthority)
                || !receipt.ConformanceOperationId.IsValid || !Hash(receipt.EvidenceFingerprint) || !Text(receipt.AuthorityVersion))
            {
                await grant.DisposeAsync();
                return No("CONFORMANCE_INVALID");
            }
            ExternalOrderPreviewConformanceAuthoritySnapshot? authority;
            // 0 means the read succeeded, 1 means it was cancelled, 2 means any other failure; the
            // switch maps these to results after disposing the grant.
            var outcome = 0;
            try { authority = await conformanceAuthority.ReadAsync(session.Tenant, scope.Project, receipt.ConformanceOperationId, ct); ct.ThrowIfCancellationRequested(); }
            catch (OperationCanceledException) { outcome = 1; authority = null; }
            catch { outcome = 2; authority = null; }
            switch (outcome)
            {
                case 1: await grant.DisposeAsync(); return No("CANCELLED");
                case 2: await grant.DisposeAsync(); return No("CONFORMANCE_UNAVAILABLE");
            }
            // On outcome 0 the snapshot can still be null; ConformanceExact returns false for a
            // null snapshot.
            if (!ConformanceExact(receipt, session, scope, authority!))
            {
                await grant.DisposeAsync();
                return No("CONFORMANCE_INVALID");
            }
            // Shutdown is checked again after the awaits so that no new entry is cached once
            // DisposeAsync has run.
            if (Volatile.Read(ref shutdown) != 0)
            {
                await grant.DisposeAsync();
                return No("CANCELLED");
            }
            // An entry that is retiring or disposed is not reused; the loop yields until Release
            // removes it, then falls through to create a fresh entry.
            while (cache.TryGetValue(receipt.ReceiptFingerprint, out var existing))
            {
                ExternalOrderPreviewRuntimeLease? lease = null;
                lock (existing.Sync)
                {
                    if (existing.State == State.Active)
                    {
                        existing.References++;
                        lease = Lease(existing);
                    }
                }
                if (lease is not null)
                {
                    // The caller shares the existing entry's grant, so the grant acquired here is
                    // not needed.
                    await grant.DisposeAsync();
                    return lease;
                }
                await Task.Yield();
            }
            var stager = grant.CreateStager();
            if (stager is null) { await grant.DisposeAsync(); return No("STAGER_INVALID"); }
            var created = new Entry(receipt, stager, grant);
            // If a concurrent call added the fingerprint first, this grant is dropped and the
            // retry finds and leases the winner's entry.
            if (cache.TryAdd(receipt.ReceiptFingerprint, created)) return Lease(created);
            await grant.DisposeAsync();
            return await ComposeAsync(session, scope, ct);
        }
        catch (OperationCanceledException) { if (grant is not null) await grant.DisposeAsync(); return No("CANCELLED"); }
        catch { if (grant is not null) await grant.DisposeAsync(); return No("PROVIDER_UNAVAILABLE"); }
    }

    private ExternalOrderPreviewRuntimeLease Lease(Entry entry) => new(entry.Receipt, entry.Stager, () => Release(entry));
    private async ValueTask Release(Entry entry)
    {
        var retire = false;
        lock (entry.Sync)
        {
            if (entry.State != State.Active) return;
            // For example, with two leases the first release takes the count from 2 to 1, and the
            // second takes it to 0 and marks the entry Retiring.
            if (--entry.References == 0) { entry.State = State.Retiring; retire = true; }
        }
        if (!retire) return;
        ((System.Collections.Generic.ICollection<System.Collections.Generic.KeyValuePair<string, Entry>>)cache).Remove(new(entry.Receipt.ReceiptFingerprint, entry));
        await entry.Grant.DisposeAsync();
        lock (entry.Sync) entry.State = State.Disposed;
    }
    /// <summary>
    /// Existing entries and their grants are left alone; only new compositions are refused.
    /// </summary>
    public ValueTask DisposeAsync() { Interlocked.Exchange(ref shutdown, 1); return ValueTask.CompletedTask; }
    public static string Fingerprint(ExternalOrderPreviewProtectionReceipt r) => ExternalOrderPreviewProtectionAuthority.Fingerprint(r);
    private static bool ConformanceExact(ExternalOrderPreviewProtectionReceipt p, ActiveSession s, ResourceKey scope, ExternalOrderPreviewConformanceAuthoritySnapshot a)
    {
        if (a?.Receipt is not { } c) return false;
        // Every version, tenant, project, scope and operation field must match. Evidence
        // fingerprints are compared as decoded bytes in fixed time.
        return Text(a.AuthorityVersion) && a.AuthorityVersion == p.AuthorityVersion
            && c.SchemaVersion == "nws/external-order-preview-protection-conformance/v1"
            && c.TenantId == s.Tenant && c.ProjectId == scope.Project && c.Scope == scope
            && c.OperationId == p.ConformanceOperationId && c.ProtectionVersion == p.ProtectionVersion
            && c.KeyVersion == p.KeyVersion && c.PolicyVersion == p.PolicyVersion
            && Hash(c.EvidenceFingerprint) && CryptographicOperations.FixedTimeEquals(
                Convert.FromHexString(c.EvidenceFingerprint), Convert.FromHexString(p.EvidenceFingerprint));
    }
    /// <summary>
    /// Rejects blank values and values with leading or trailing whitespace.
    /// </summary>
    private static bool Text(string? value) => !string.IsNullOrWhiteSpace(value) && value == value.Trim();
    /// <summary>
    /// Exactly 64 characters of 0-9 or A-F; lowercase hex fails.
    /// </summary>
    private static bool Hash(string? value) => value is { Length: 64 } && value.All(c => c is >= '0' and <= '9' or >= 'A' and <= 'F');
    private static ExternalOrderPreviewRuntimeNotReady No(string code) => new("EXT_PREVIEW_RUNTIME_" + code, "保護されたpreview保存領域を準備できません。");
    private enum State { Active, Retiring, Disposed }
    private sealed class Entry(ExternalOrderPreviewProtectionReceipt receipt, IExternalOrderPreviewArtifactStager stager, IExternalOrderPreviewProtectionGrant grant)
    { public readonly object Sync = new(); public readonly ExternalOrderPreviewProtectionReceipt Receipt = receipt; public readonly IExternalOrderPreviewArtifactStager Stager = stager; public readonly IExternalOrderPreviewProtectionGrant Grant = grant; public int References = 1; public State State; }
}
