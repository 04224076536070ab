/*
 * Commits legacy user migrations and legacy hierarchies to SQLite and reads back their commit
 * status and the target authority. Each commit call validates its input, opens its own connection,
 * and runs a core helper inside a serializable transaction. It then commits when the helper's
 * receipt says CommittedNow, rolls back when it says AlreadyPresent, and throws on any other
 * status. The read calls open their own connection and hand it to a read helper without starting a
 * transaction. Connections and transactions are created and disposed within each call, so calls
 * share no connection or transaction.
 */
using System.Data;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using ProgressBoard.Application.Migration;

namespace ProgressBoard.Infrastructure.Migration;

public sealed partial class SqliteLegacyMigrationAtomicStore :
    ILegacyMigrationAtomicCommitStore,
    ILegacyHierarchyAtomicCommitStore,
    ILegacyMigrationCommitStatusReader,
    ILegacyHierarchyCommitStatusReader,
    ILegacyMigrationTargetAuthorityReader
{
    public async Task<LegacyMigrationAtomicCommitStoreReceipt> CommitLegacyUserMigrationIfAbsentAsync(
        LegacyMigrationAtomicCommitKey key,
        LegacyMigrationAtomicCommitPayload payload,
        CancellationToken cancellationToken)
    {
        // Validation runs before any connection is opened, so bad input throws without touching
        // the database.
        ValidateUserMigrationCommit(key, payload);

        SqliteConnection connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        SqliteTransaction? transaction = null;
        LegacyMigrationAtomicCommitStoreReceipt receipt;

        try
        {
            // Serializable is requested so that the core helper's reads and writes run under the
            // strictest isolation level the provider offers.
            transaction = connection.BeginTransaction(IsolationLevel.Serializable);

            receipt = await CommitUserMigrationCoreAsync(connection, transaction, key, payload, cancellationToken).ConfigureAwait(false);

            if (receipt.Status == LegacyMigrationTargetCommitStatus.CommittedNow)
            {
                // Only this path keeps what the core helper wrote.
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            }
            else if (receipt.Status == LegacyMigrationTargetCommitStatus.AlreadyPresent)
            {
                // An existing commit still returns its receipt, but anything done in this
                // transaction is discarded; CancellationToken.None keeps an already-cancelled
                // token from stopping the rollback.
                await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            }
            else
            {
                // This exception is caught below, so the transaction is rolled back before the
                // exception reaches the caller.
                throw new InvalidOperationException("SQLite legacy migration atomic store receipt status is not committed.");
            }

            return receipt;
        }
        catch
        {
            if (transaction is not null)
            {
                // Errors from this rollback are swallowed so that the exception rethrown below is
                // the original one.
                try
                {
                    await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
                }
                catch
                {
                }
            }

            throw;
        }
        finally
        {
            // The transaction is still null if BeginTransaction threw, and then only the
            // connection is disposed.
            if (transaction is not null)
            {
                await transaction.DisposeAsync().ConfigureAwait(false);
            }

            await connection.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Follows the same steps as the user migration commit, with hierarchy validation, a hierarchy
    /// core helper and a hierarchy receipt type.
    /// </summary>
    public async Task<LegacyHierarchyAtomicCommitStoreReceipt> CommitLegacyHierarchyIfAbsentAsync(
        LegacyHierarchyAtomicCommitKey key,
        LegacyHierarchyAtomicCommitPayload payload,
        CancellationToken cancellationToken)
    {
        ValidateHierarchyCommit(key, payload);

        SqliteConnection connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        SqliteTransaction? transaction = null;
        LegacyHierarchyAtomicCommitStoreReceipt receipt;

        try
        {
            transaction = connection.BeginTransaction(IsolationLevel.Serializable);

            receipt = await CommitHierarchyCoreAsync(connection, transaction, key, payload, cancellationToken).ConfigureAwait(false);

            if (receipt.Status == LegacyMigrationTargetCommitStatus.CommittedNow)
            {
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            }
            else if (receipt.Status == LegacyMigrationTargetCommitStatus.AlreadyPresent)
            {
                await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            }
            else
            {
                throw new InvalidOperationException("SQLite legacy hierarchy atomic store receipt status is not committed.");
            }

            return receipt;
        }
        catch
        {
            if (transaction is not null)
            {
                try
                {
                    await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
                }
                catch
                {
                }
            }

            throw;
        }
        finally
        {
            if (transaction is not null)
            {
                await transaction.DisposeAsync().ConfigureAwait(false);
            }

            await connection.DisposeAsync().ConfigureAwait(false);
        }
    }

    public async Task<LegacyMigrationTargetCommitStatus> GetLegacyUserMigrationCommitStatusAsync(
        string targetAuthorityId,
        string idempotencyKey,
        string requestFingerprint,
        CancellationToken cancellationToken)
    {
        ValidateCommitStatusQuery(targetAuthorityId, idempotencyKey, requestFingerprint);

        // await using disposes the connection even when the read helper throws.
        await using SqliteConnection connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);

        return await ReadUserMigrationCommitStatusAsync(connection, targetAuthorityId, idempotencyKey, requestFingerprint, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Returns LegacyHierarchyCommitStatus, not the LegacyMigrationTargetCommitStatus returned for
    /// user migrations.
    /// </summary>
    public async Task<LegacyHierarchyCommitStatus> GetLegacyHierarchyCommitStatusAsync(
        string targetAuthorityId,
        string idempotencyKey,
        string requestFingerprint,
        CancellationToken cancellationToken)
    {
        // Both status queries use the same validation of authority id, idempotency key and request
        // fingerprint.
        ValidateCommitStatusQuery(targetAuthorityId, idempotencyKey, requestFingerprint);

        await using SqliteConnection connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);

        return await ReadHierarchyCommitStatusAsync(connection, targetAuthorityId, idempotencyKey, requestFingerprint, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Takes no key or payload, so there is nothing to validate before the read.
    /// </summary>
    public async Task<LegacyMigrationTargetAuthorityReceipt> ReadLegacyMigrationTargetAuthorityAsync(
        CancellationToken cancellationToken)
    {
        await using SqliteConnection connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);

        return await ReadTargetAuthorityAsync(connection, cancellationToken).ConfigureAwait(false);
    }
}
