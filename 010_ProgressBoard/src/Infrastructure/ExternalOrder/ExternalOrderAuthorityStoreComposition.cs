/*
 * Builds an external order store for one tenant project after checking the caller's session,
 * capability, the server clock and a short-lived authority receipt whose fingerprint must equal a
 * SHA-256 recomputed from its fields. ComposeAsync runs these checks in a fixed order and returns
 * a NotReady code at the first failure instead of throwing. Requests that pass enter one lock
 * guarding the store cache, the factory id map and the shutdown flag. The first request for a key
 * creates the schema and caches a SQLite store, and later matching requests reuse it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ProgressBoard.Application.ExternalOrder;
using ProgressBoard.Core.Identity;
using ProgressBoard.Core.Session;

namespace ProgressBoard.Infrastructure.ExternalOrder;

/// <summary>
/// Echoes the checked scope, schema, authority version, fingerprint and expiry back to the caller,
/// but not the issue time.
/// </summary>
public sealed record ExternalOrderStoreSafeReceipt(
    TenantId TenantId,
    ResourceId ProjectId,
    string ExpectedSchemaVersion,
    string AuthorityVersion,
    string Fingerprint,
    DateTimeOffset ExpiresAtUtc);

public abstract record ExternalOrderStoreCompositionResult;
public sealed record ExternalOrderStoreCompositionNotReady(string Code) : ExternalOrderStoreCompositionResult;
public sealed record ExternalOrderStoreCompositionReady(
    IExternalOrderAuthorityStore Store,
    ExternalOrderStoreSafeReceipt Receipt) : ExternalOrderStoreCompositionResult;

public sealed class ExternalOrderAuthorityStoreComposition
{
    public const string Capability = "ExternalOrder.Store.Use";

    private readonly object gate = new();
    private readonly ICapabilityAuthorizer authorizer;
    private readonly IExternalOrderServerClock clock;
    private readonly Dictionary<CacheKey, IExternalOrderAuthorityStore> stores = [];
    /// <summary>
    /// Keyed by delegate reference, so two separate delegate instances get different ids even when
    /// they wrap the same method and target. Ids start at 1 and entries are never removed.
    /// </summary>
    private readonly Dictionary<Func<Microsoft.Data.Sqlite.SqliteConnection>, long> factoryIds = new(ReferenceEqualityComparer.Instance);
    private long nextFactoryId;
    private bool shutdown;

    public ExternalOrderAuthorityStoreComposition(ICapabilityAuthorizer authorizer, IExternalOrderServerClock clock)
    {
        this.authorizer = authorizer ?? throw new ArgumentNullException(nameof(authorizer));
        this.clock = clock ?? throw new ArgumentNullException(nameof(clock));
    }

    public Task<ExternalOrderStoreCompositionResult> ComposeAsync(
        ActiveSession session,
        ResourceKey scope,
        ExternalOrderAuthorityStoreOptions options,
        ExternalOrderStoreAuthorityReceipt receipt,
        CancellationToken ct)
    {
        if (ct.IsCancellationRequested) return NotReady("EXT_STORE_CANCELLED");
        // The scope must point at the project itself, with its resource equal to its project, and
        // must belong to the session's tenant.
        if (session is null || !session.IsUsable || !scope.IsComplete || scope.Project != scope.Resource || session.Tenant != scope.Tenant || options is null || receipt is null)
            return NotReady("EXT_STORE_INVALID");
        AuthorizationDecision admitted;
        try
        {
            // An exception from the authorizer gives a code distinct from an explicit denial.
            admitted = authorizer.Authorize(session, scope, Capability);
        }
        catch
        {
            return NotReady("EXT_STORE_AUTHORITY_UNAVAILABLE");
        }
        if (!admitted.Allowed) return NotReady("EXT_STORE_DENIED");
        DateTimeOffset now;
        try
        {
            now = clock.UtcNow;
        }
        catch
        {
            return NotReady("EXT_STORE_CLOCK_UNAVAILABLE");
        }
        // Example: a receipt issued at 10:00Z and expiring at 10:15Z passes at 10:14, because a
        // window of exactly 15 minutes is allowed. It fails at 10:15, because expiry must be after
        // now. An expiry of 10:16 fails because the window exceeds 15 minutes.
        if (!options.Enabled || !Text(options.ExpectedSchemaVersion) || options.ConnectionFactory is null ||
            receipt.TenantId != scope.Tenant || receipt.ProjectId != scope.Project || !Text(receipt.AuthorityVersion) ||
            !Hash(receipt.Fingerprint) || !Fixed(receipt.Fingerprint, AuthorityFingerprint(receipt, options.ExpectedSchemaVersion)) ||
            receipt.IssuedAtUtc.Offset != TimeSpan.Zero || receipt.ExpiresAtUtc.Offset != TimeSpan.Zero ||
            receipt.IssuedAtUtc > now || receipt.ExpiresAtUtc <= now || receipt.ExpiresAtUtc <= receipt.IssuedAtUtc ||
            receipt.ExpiresAtUtc - receipt.IssuedAtUtc > TimeSpan.FromMinutes(15))
            return NotReady("EXT_STORE_NOT_READY");
        lock (gate)
        {
            if (shutdown) return NotReady("EXT_STORE_SHUTDOWN");
            if (!factoryIds.TryGetValue(options.ConnectionFactory, out var factoryId)) { factoryId = ++nextFactoryId; factoryIds.Add(options.ConnectionFactory, factoryId); }
            // The fingerprint covers the issue and expiry times, so each newly issued receipt maps
            // to its own cache entry even for the same project and factory.
            var key = new CacheKey(scope.Tenant, scope.Project, options.ExpectedSchemaVersion, receipt.AuthorityVersion, receipt.Fingerprint, factoryId);
            if (!stores.TryGetValue(key, out var store))
            {
                // The tables are created before the first store for a key is handed out; a
                // database that cannot be opened or written gives a NotReady code.
                try { using var c = options.ConnectionFactory(); c.Open(); SqliteExternalOrderAuthorityStore.EnsureSchema(c, options.ExpectedSchemaVersion); }
                catch { return NotReady("EXT_STORE_UNAVAILABLE"); }
                // The store is cached only after the schema step succeeds, so a failed open leaves
                // no entry and the next call tries again.
                store = new SqliteExternalOrderAuthorityStore(options.ConnectionFactory, options.ExpectedSchemaVersion, clock); stores.Add(key, store);
            }
            return Task.FromResult<ExternalOrderStoreCompositionResult>(new ExternalOrderStoreCompositionReady(store, new ExternalOrderStoreSafeReceipt(scope.Tenant, scope.Project, options.ExpectedSchemaVersion, receipt.AuthorityVersion, receipt.Fingerprint, receipt.ExpiresAtUtc)));
        }
    }

    /// <summary>
    /// The flag is read under the same lock, so a call already past its shutdown check still
    /// finishes.
    /// </summary>
    public void Shutdown() { lock (gate) shutdown = true; }

    public static string AuthorityFingerprint(ExternalOrderStoreAuthorityReceipt receipt, string expectedSchemaVersion)
    {
        ArgumentNullException.ThrowIfNull(receipt);
        // Hashes the JSON of these values in their declared order, with both times converted to
        // UTC. Convert.ToHexString gives 64 uppercase hex characters, the form that Hash accepts.
        return Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new { client = "nws/external-order-store-authority/v1", TenantId = receipt.TenantId.Value, ProjectId = receipt.ProjectId.Value, expectedSchemaVersion, receipt.AuthorityVersion, IssuedAtUtc = receipt.IssuedAtUtc.ToUniversalTime(), ExpiresAtUtc = receipt.ExpiresAtUtc.ToUniversalTime() })));
    }

    private static Task<ExternalOrderStoreCompositionResult> NotReady(string code) =>
        Task.FromResult<ExternalOrderStoreCompositionResult>(new ExternalOrderStoreCompositionNotReady(code));
    /// <summary>
    /// Rejects null, blank and padded values such as " v2".
    /// </summary>
    private static bool Text(string? x) => !string.IsNullOrWhiteSpace(x) && x == x.Trim();
    private static bool Hash(string x) => x.Length == 64 && x.All(c => c is >= '0' and <= '9' || c is >= 'A' and <= 'F');
    /// <summary>
    /// Compares ASCII bytes in constant time. The length test first skips FixedTimeEquals when the
    /// lengths differ.
    /// </summary>
    private static bool Fixed(string a, string b) => a.Length == b.Length && System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(System.Text.Encoding.ASCII.GetBytes(a), System.Text.Encoding.ASCII.GetBytes(b));
    private readonly record struct CacheKey(TenantId TenantId, ResourceId ProjectId, string Schema, string AuthorityVersion, string Fingerprint, long FactoryId);
}
