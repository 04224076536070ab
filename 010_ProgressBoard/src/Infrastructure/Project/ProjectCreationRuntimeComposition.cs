/*
 * Builds the SQLite-backed Project creation runtime, but only after a store-protection grant's
 * receipt has been checked against the session, the scope and the clock. ComposeAsync acquires the
 * grant and validates its receipt. It then creates the schema through one short-lived connection
 * and wires the service, verifier, reservation store, authority store and repository to the
 * grant's connection factory. If a check fails or an exception is caught, the grant is disposed
 * and a not-ready result with a PROJECT_RUNTIME_ code is returned.
 */
using ProgressBoard.Application.Project;
using ProgressBoard.Core.Identity;
using ProgressBoard.Core.Session;
using System.Text.Json;

namespace ProgressBoard.Infrastructure.Project;
/// <summary>Coordinates a proven store-protection grant with the Project authority runtime.</summary>
public sealed class ProjectCreationRuntimeComposition
{
    private readonly IProjectAuthorityStoreProtectionProvider protection;
    private readonly ICapabilityAuthorizer auth;
    /// <summary>
    /// Used both to validate the receipt and by the stores and service; it defaults to UtcNow.
    /// </summary>
    private readonly Func<DateTimeOffset> now;
    public ProjectCreationRuntimeComposition(
        IProjectAuthorityStoreProtectionProvider provider,
        ICapabilityAuthorizer authorizer,
        Func<DateTimeOffset>? clock = null)
    {
        protection = provider ?? throw new ArgumentNullException(nameof(provider));
        auth = authorizer ?? throw new ArgumentNullException(nameof(authorizer));
        now = clock ?? (() => DateTimeOffset.UtcNow);
    }
    public async ValueTask<ProjectCreationRuntimeResult> ComposeAsync(ActiveSession session, ResourceKey scope, CancellationToken ct)
    {
        // These checks run before the provider is called, so a cancelled token or a tenant
        // mismatch yields CONTEXT without acquiring anything.
        if (ct.IsCancellationRequested || session is null || !session.IsUsable || !scope.IsComplete ||
            session.Tenant != scope.Tenant) return No("CONTEXT");
        IProjectAuthorityStoreGrant? grant = null;
        try
        {
            grant = await protection.AcquireAsync(session, scope, ct);
            if (grant is null || !Valid(grant.Receipt, session, scope, now()))
            {
                if (grant is not null) await grant.DisposeAsync();
                return No("PROTECTION");
            }
            Func<Microsoft.Data.Sqlite.SqliteConnection> factory = grant.CreateConnectionFactory();
            // The schema must exist before any store uses the factory; this connection is disposed
            // at once, and the stores open their own.
            using (Microsoft.Data.Sqlite.SqliteConnection connection = factory())
            {
                SqliteConnectionOpen.EnsureOpen(connection);
                SqliteProjectAuthoritySchema.Ensure(connection);
            }
            SqliteProjectBasicInfoRepository repository = new(factory);
            // On success the grant is not disposed here; it passes to the ready result along with
            // everything built on its factory.
            return new ProjectCreationRuntimeReady(
                new CreateProjectBasicInfoService(auth,
                    new SqliteProjectCreationReceiptVerifier(factory),
                    new SqliteProjectBasicInfoReservationStore(factory, now),
                    repository, now),
                new SqliteProjectCreationAuthorityStore(factory, now),
                repository, grant);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // This handler runs only when this token is cancelled; any other
            // OperationCanceledException falls to UNAVAILABLE.
            if (grant is not null) await grant.DisposeAsync();
            return No("CANCELLED");
        }
        catch
        {
            if (grant is not null) await grant.DisposeAsync();
            return No("UNAVAILABLE");
        }
    }
    /// <summary>
    /// The receipt must be live at n and must span at most 15 minutes. For example, a receipt
    /// issued at 10:00 that expires at 10:20 fails even when n is 10:05. It must also set all five
    /// encryption flags, report no plaintext fallback, and carry a fingerprint equal to the
    /// recomputed one.
    /// </summary>
    private static bool Valid(ProjectAuthorityProtectionReceipt r, ActiveSession s, ResourceKey k, DateTimeOffset n) =>
        r is not null && r.SchemaVersion == "nws/project-authority-protection/v1" &&
        r.TenantId == s.Tenant && r.ScopeId == k.Resource && r.Purpose == "Project.Authority.Store" &&
        (r.Algorithm is "AES-256-GCM" or "CHACHA20-POLY1305") && Text(r.ProtectionVersion) && Text(r.KeyVersion) &&
        Text(r.PolicyVersion) && r.IssuedAtUtc <= n && r.ExpiresAtUtc > n &&
        r.ExpiresAtUtc - r.IssuedAtUtc <= TimeSpan.FromMinutes(15) &&
        r.MainEncrypted && r.WalEncrypted && r.JournalEncrypted && r.TempEncrypted && r.BackupEncrypted &&
        r.AclRestricted && r.KeySeparated && !r.PlaintextFallbackUsed && Hash(r.Fingerprint) &&
        Fixed(r.Fingerprint, Fingerprint(r));
    /// <summary>
    /// Serializes the listed fields with default JsonSerializer options, hashes them with SHA-256
    /// and returns 64 uppercase hex characters. Times are converted to UTC, so the same instant
    /// written with a different offset gives the same hash.
    /// </summary>
    public static string Fingerprint(ProjectAuthorityProtectionReceipt r)
    {
        var material = new
        {
            r.SchemaVersion,
            TenantId = r.TenantId.Value,
            ScopeId = r.ScopeId.Value,
            r.Purpose,
            r.Algorithm,
            r.ProtectionVersion,
            r.KeyVersion,
            r.PolicyVersion,
            IssuedAtUtc = r.IssuedAtUtc.ToUniversalTime(),
            ExpiresAtUtc = r.ExpiresAtUtc.ToUniversalTime(),
            r.MainEncrypted,
            r.WalEncrypted,
            r.JournalEncrypted,
            r.TempEncrypted,
            r.BackupEncrypted,
            r.AclRestricted,
            r.KeySeparated,
            r.PlaintextFallbackUsed
        };
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(material)));
    }

    private static bool Text(string x) => !string.IsNullOrWhiteSpace(x);
    /// <summary>
    /// Accepts uppercase hex only, matching Convert.ToHexString output; a lowercase fingerprint
    /// fails.
    /// </summary>
    private static bool Hash(string? x) => x is { Length: 64 } && x.All(c => c is >= '0' and <= '9' or >= 'A' and <= 'F');
    private static bool Fixed(string a, string b) =>
        a.Length == b.Length &&
        System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
            System.Text.Encoding.ASCII.GetBytes(a), System.Text.Encoding.ASCII.GetBytes(b));
    private static ProjectCreationRuntimeNotReady No(string code) =>
        new("PROJECT_RUNTIME_" + code, "保護されたProject保存領域を準備できません。");
}
