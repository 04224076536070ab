/*
 * Builds an external order authority service for one session and project, or returns a not-ready
 * result carrying a code. A request is validated first. The store is then composed and its receipt
 * checked against the request, after which a preview lease is acquired and both are handed to a
 * new service wrapped in a disposable ready result. Exceptions from store, preview or service
 * construction become codes instead of propagating. Disposing the composition sets a shutdown flag
 * that makes later calls return the cancelled code.
 */
using Microsoft.Data.Sqlite;
using ProgressBoard.Application.ExternalOrder;
using ProgressBoard.Core.Identity;
using ProgressBoard.Core.Session;

namespace ProgressBoard.Infrastructure.ExternalOrder;

public sealed record ExternalOrderAuthorityStoreOptions(bool Enabled, string ExpectedSchemaVersion, Func<SqliteConnection> ConnectionFactory);
public sealed record ExternalOrderStoreAuthorityReceipt(TenantId TenantId, ResourceId ProjectId, string AuthorityVersion, string Fingerprint, DateTimeOffset IssuedAtUtc, DateTimeOffset ExpiresAtUtc);
public sealed record ExternalOrderAuthorityServiceRuntimeRequest(ActiveSession Session, ResourceKey ProjectScope, ExternalOrderAuthorityStoreOptions StoreOptions, ExternalOrderStoreAuthorityReceipt StoreAuthorityReceipt);
public abstract record ExternalOrderAuthorityServiceRuntimeResult;
public sealed record ExternalOrderAuthorityServiceRuntimeNotReady(string Code) : ExternalOrderAuthorityServiceRuntimeResult;
/// <summary>
/// Owns the service it wraps: once disposed, the Service getter throws ObjectDisposedException
/// instead of handing out a disposed instance.
/// </summary>
public sealed record ExternalOrderAuthorityServiceRuntimeReady : ExternalOrderAuthorityServiceRuntimeResult, IAsyncDisposable
{
    private readonly ExternalOrderAuthorityService service; private int disposed;
    internal ExternalOrderAuthorityServiceRuntimeReady(ExternalOrderAuthorityService service, ExternalOrderStoreSafeReceipt receipt) { this.service = service; StoreReceipt = receipt; }
    public ExternalOrderStoreSafeReceipt StoreReceipt { get; }
    public ExternalOrderAuthorityService Service => Volatile.Read(ref disposed) != 0 ? throw new ObjectDisposedException(nameof(ExternalOrderAuthorityServiceRuntimeReady)) : service;
    /// <summary>
    /// Interlocked.Exchange lets only the first caller see 0, so the service is disposed once even
    /// under repeated or concurrent calls.
    /// </summary>
    public async ValueTask DisposeAsync() { if (Interlocked.Exchange(ref disposed, 1) == 0) await service.DisposeAsync(); }
}
public sealed class ExternalOrderAuthorityServiceRuntimeComposition : IAsyncDisposable
{
    private readonly ExternalOrderAuthorityStoreComposition stores; private readonly ExternalOrderPreviewRuntimeComposition previews;
    private readonly IExternalSupplierAuthorityReader suppliers; private readonly IExternalOrderPreviewManifestAuthority manifests; private readonly IExternalOrderServerClock clock;
    private readonly ICapabilityAuthorizer authorizer; private readonly IQueueExternalOrderNotification queue; private readonly IExternalOrderQueuedProjectionReader queued;
    /// <summary>
    /// 0 while open, 1 after DisposeAsync; read with Volatile.Read so a flag set on another thread
    /// is seen.
    /// </summary>
    private int shutdown;

    public ExternalOrderAuthorityServiceRuntimeComposition(ExternalOrderAuthorityStoreComposition stores, ExternalOrderPreviewRuntimeComposition previews, IExternalSupplierAuthorityReader suppliers, IExternalOrderPreviewManifestAuthority manifests, IExternalOrderServerClock clock, ICapabilityAuthorizer authorizer, IQueueExternalOrderNotification queue, IExternalOrderQueuedProjectionReader queued)
    {
        this.stores = stores ?? throw new ArgumentNullException(nameof(stores)); this.previews = previews ?? throw new ArgumentNullException(nameof(previews));
        this.suppliers = suppliers ?? throw new ArgumentNullException(nameof(suppliers)); this.manifests = manifests ?? throw new ArgumentNullException(nameof(manifests));
        this.clock = clock ?? throw new ArgumentNullException(nameof(clock)); this.authorizer = authorizer ?? throw new ArgumentNullException(nameof(authorizer));
        this.queue = queue ?? throw new ArgumentNullException(nameof(queue)); this.queued = queued ?? throw new ArgumentNullException(nameof(queued));
    }
    public async ValueTask<ExternalOrderAuthorityServiceRuntimeResult> ComposeAsync(ExternalOrderAuthorityServiceRuntimeRequest request, CancellationToken ct)
    {
        if (ct.IsCancellationRequested || Volatile.Read(ref shutdown) != 0) return No("CANCELLED");
        // The scope must be complete and must name the project itself as its resource, and the
        // session's tenant must equal the scope's tenant.
        if (request is null || request.Session is null || !request.Session.IsUsable || !request.ProjectScope.IsComplete || request.ProjectScope.Project != request.ProjectScope.Resource || request.Session.Tenant != request.ProjectScope.Tenant || request.StoreOptions is null || request.StoreAuthorityReceipt is null) return No("INVALID");
        ExternalOrderStoreCompositionResult store; try { store = await stores.ComposeAsync(request.Session, request.ProjectScope, request.StoreOptions, request.StoreAuthorityReceipt, ct); } catch { return No("STORE_UNAVAILABLE"); }
        if (store is not ExternalOrderStoreCompositionReady stored) return No("STORE_NOT_READY");
        // The store's receipt must echo the requested tenant and project, the schema version from
        // the options, and the authority version and fingerprint from the supplied receipt; any
        // single mismatch rejects.
        if (stored.Receipt.TenantId != request.ProjectScope.Tenant || stored.Receipt.ProjectId != request.ProjectScope.Project || stored.Receipt.ExpectedSchemaVersion != request.StoreOptions.ExpectedSchemaVersion || stored.Receipt.AuthorityVersion != request.StoreAuthorityReceipt.AuthorityVersion || stored.Receipt.Fingerprint != request.StoreAuthorityReceipt.Fingerprint) return No("STORE_RECEIPT_INVALID");
        ExternalOrderPreviewRuntimeResult preview; try { preview = await previews.ComposeAsync(request.Session, request.ProjectScope, ct); } catch { return No("PREVIEW_UNAVAILABLE"); }
        if (preview is not ExternalOrderPreviewRuntimeLease lease) return No("PREVIEW_NOT_READY");
        // Checked again because the awaits above may outlast a cancellation or shutdown; the lease
        // is released here since no service will take it.
        if (ct.IsCancellationRequested || Volatile.Read(ref shutdown) != 0) { await lease.DisposeAsync(); return No("CANCELLED"); }
        // On success the new service takes the lease; if its constructor throws, the lease is
        // disposed here so it is not left held.
        try { return new ExternalOrderAuthorityServiceRuntimeReady(new ExternalOrderAuthorityService(stored.Store, suppliers, manifests, lease, clock, authorizer, queue, queued), stored.Receipt); }
        catch { await lease.DisposeAsync(); return No("SERVICE_UNAVAILABLE"); }
    }
    /// <summary>
    /// Only blocks future ComposeAsync calls; ready results already returned keep running until
    /// their own DisposeAsync.
    /// </summary>
    public ValueTask DisposeAsync() { Interlocked.Exchange(ref shutdown, 1); return ValueTask.CompletedTask; }
    /// <summary>
    /// Every failure code shares one prefix, e.g. No("INVALID") yields "EXT_AUTH_RUNTIME_INVALID".
    /// </summary>
    private static ExternalOrderAuthorityServiceRuntimeNotReady No(string code) => new("EXT_AUTH_RUNTIME_" + code);
}
