/*
 * Acquiring asynchronously for a session and resource scope yields a disposable grant. The grant
 * exposes a protection receipt and returns a factory that creates SQLite connections.
 */
using Microsoft.Data.Sqlite;
using ProgressBoard.Core.Session;
using AppSession = ProgressBoard.Core.Session.ActiveSession;

namespace ProgressBoard.Infrastructure.Project;

public interface IProjectAuthorityStoreProtectionProvider
{
    ValueTask<IProjectAuthorityStoreGrant> AcquireAsync(
        AppSession session,
        Core.Identity.ResourceKey scope,
        CancellationToken ct);
}

/// <summary>
/// Derives from IAsyncDisposable, so holders dispose it with await using.
/// </summary>
public interface IProjectAuthorityStoreGrant : IAsyncDisposable
{
    ProjectAuthorityProtectionReceipt Receipt { get; }
    Func<SqliteConnection> CreateConnectionFactory();
}
