/*
 * Stores one authority row per tenant, project and order in SQLite, and moves that row through
 * supplier selection, notification preview and cancellation of a queued notification. Each entry
 * point opens its own connection from the factory. It checks that the tables have exactly the
 * expected columns and that schema_meta holds the expected version, and only then reads or writes.
 * A write runs in one serializable transaction: look up the operation id for a replay, read the
 * row, update it only if its version still matches, read it back, and record the resulting
 * snapshot as JSON with its SHA-256 hash.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using ProgressBoard.Application.ExternalOrder;
using ProgressBoard.Core.Identity;
using ProgressBoard.Domain.Common;
using NotificationId = ProgressBoard.Application.ExternalOrder.ExternalNotificationId;

namespace ProgressBoard.Infrastructure.ExternalOrder;

/// <summary>
/// Implements IExternalOrderAuthorityStore. Between calls it keeps only the connection factory, the
/// trimmed expected schema version and an optional clock. Each call works on the connection the
/// factory returns and disposes it when the call ends.
/// </summary>
public sealed class SqliteExternalOrderAuthorityStore : IExternalOrderAuthorityStore
{
    /// <summary>
    /// Called once per read or write. The returned connection is opened and disposed by that call.
    /// A null result is reported as "Connection unavailable.".
    /// </summary>
    private readonly Func<SqliteConnection> factory;
    /// <summary>
    /// Compared ordinally with the stored external_order_schema_version value. It is trimmed in the
    /// constructor, so "v2 " passed in matches a stored "v2", but a stored "v2 " never matches.
    /// </summary>
    private readonly string schema;
    /// <summary>
    /// Used only to get the current time for the preview receipts' time windows. When null,
    /// DateTimeOffset.UtcNow is used instead.
    /// </summary>
    private readonly IExternalOrderServerClock? clock;
    /// <summary>
    /// Builds a store with no clock, so preview timestamps are judged against the system UTC time.
    /// </summary>
    public SqliteExternalOrderAuthorityStore(Func<SqliteConnection> connectionFactory, string expectedSchemaVersion) : this(connectionFactory, expectedSchemaVersion, null, false) { }
    /// <summary>
    /// Requires a non-null clock. The null check throws while the chained constructor's arguments
    /// are evaluated, before any field is set.
    /// </summary>
    public SqliteExternalOrderAuthorityStore(Func<SqliteConnection> connectionFactory, string expectedSchemaVersion, IExternalOrderServerClock serverClock) : this(connectionFactory, expectedSchemaVersion, serverClock ?? throw new ArgumentNullException(nameof(serverClock)), true) { }
    /// <summary>
    /// Shared constructor. The bool is ignored; without it, this overload would have the same
    /// parameter types as the public three-argument one. It rejects a null factory and a blank
    /// schema version.
    /// </summary>
    private SqliteExternalOrderAuthorityStore(Func<SqliteConnection> connectionFactory, string expectedSchemaVersion, IExternalOrderServerClock? serverClock, bool _)
    { factory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory)); schema = string.IsNullOrWhiteSpace(expectedSchemaVersion) ? throw new ArgumentException("Schema version required.", nameof(expectedSchemaVersion)) : expectedSchemaVersion.Trim(); clock = serverClock; }
    /// <summary>
    /// Returns null when no row exists for the scope, otherwise the validated snapshot.
    /// Cancellation and this store's own exceptions propagate unchanged. Any other failure, such as
    /// a SqliteException from opening or querying, is wrapped as "Authority unavailable." with the
    /// cause attached.
    /// </summary>
    public async Task<ExternalOrderAuthoritySnapshot?> ReadAsync(TenantId tenantId, ResourceId projectId, ExternalOrderId orderId, CancellationToken ct)
    {
        try
        {
            ct.ThrowIfCancellationRequested();
            // Empty GUIDs are rejected before any connection is opened.
            if (tenantId.Value == Guid.Empty || projectId.Value == Guid.Empty || orderId.Value == Guid.Empty) throw new ExternalOrderSqliteAuthorityException("Invalid authority scope.");
            await using var c = factory() ?? throw new ExternalOrderSqliteAuthorityException("Connection unavailable.");
            await c.OpenAsync(ct);
            // Puts this connection into query_only mode for the read, so any statement that would
            // change the database fails. The write paths set it back OFF on their own connections.
            await using (var pragma = c.CreateCommand()) { pragma.CommandText = "PRAGMA query_only=ON"; await pragma.ExecuteNonQueryAsync(ct); }
            // Runs before the select, so a database with different columns or a different version
            // fails with a schema exception instead of a misread row.
            await Verify(c, ct);
            await using var q = c.CreateCommand();
            q.CommandText = "SELECT tenant_id,project_id,order_id,version,supplier_authority,partner_id,branch_id,contact_id,supplier_version,supplier_display,masked_recipient,supplier_authority_version,supplier_authority_fingerprint,notification_id,notification_state,preview_content_hash,recipient_hash,template_id,template_version,source_fingerprint,manifest_fingerprint,preview_evidence_id,artifact_receipt_fingerprint,artifact_key_version,artifact_policy_version FROM external_order_authority WHERE tenant_id=$t AND project_id=$p AND order_id=$o";
            // Ids are bound in Guid "D" form (lowercase hex, hyphenated, 36 characters). The match
            // is textual, so only rows whose ids were stored in that exact form are found.
            q.Parameters.AddWithValue("$t", tenantId.Value.ToString("D")); q.Parameters.AddWithValue("$p", projectId.Value.ToString("D")); q.Parameters.AddWithValue("$o", orderId.Value.ToString("D"));
            await using var r = await q.ExecuteReaderAsync(ct);
            // No row for the scope is a normal result, not an error.
            if (!await r.ReadAsync(ct)) return null;
            // The table's primary key is verified to be these three columns, yet a second row is
            // still checked for and rejected rather than ignored.
            var row = Map(r, tenantId, projectId, orderId); if (await r.ReadAsync(ct)) throw new ExternalOrderSqliteAuthorityException("Duplicate authority row.");
            return row;
        }
        catch (OperationCanceledException) { throw; }
        catch (ExternalOrderSqliteAuthorityException) { throw; }
        catch (Exception exception) { throw new ExternalOrderSqliteAuthorityException("Authority unavailable.", exception); }
    }
    /// <summary>
    /// Checks both tables' column shapes. It then requires exactly one non-null
    /// external_order_schema_version row equal to the expected version. A missing row, a NULL, a
    /// different value or a second row all throw "Schema mismatch.".
    /// </summary>
    private async Task Verify(SqliteConnection c, CancellationToken ct)
    {
        // external_order_operations is not checked here; only the write paths use it, and they
        // verify it separately after this.
        await VerifyTable(c, "schema_meta", Meta, ct); await VerifyTable(c, "external_order_authority", Authority, ct);
        await using var m = c.CreateCommand(); m.CommandText = "SELECT value FROM schema_meta WHERE key='external_order_schema_version'";
        // The second ReadAsync must return false; true would mean more than one version row.
        await using var mr = await m.ExecuteReaderAsync(ct); if (!await mr.ReadAsync(ct) || mr.IsDBNull(0) || !StringComparer.Ordinal.Equals(mr.GetString(0), schema) || await mr.ReadAsync(ct)) throw new ExternalOrderSqliteAuthorityException("Schema mismatch.");
    }
    private static async Task VerifyTable(SqliteConnection c, string table, IReadOnlyList<Column> expected, CancellationToken ct)
    {
        await using var p = c.CreateCommand(); p.CommandText = "PRAGMA table_info(" + table + ")"; await using var r = await p.ExecuteReaderAsync(ct);
        var actual = new Dictionary<string, Column>(StringComparer.Ordinal);
        while (await r.ReadAsync(ct))
        {
            // table_info columns used: 1 is the name, 2 the declared type, 3 the notnull flag (1
            // or 0), and 5 the primary-key position, which is 0 outside the key and 1-based inside
            // it.
            var column = new Column(r.GetString(1), r.GetString(2).ToUpperInvariant(), r.GetInt32(3) == 1, r.GetInt32(5));
            // A name reported twice is treated as a schema error rather than overwritten.
            if (!actual.TryAdd(column.Name, column)) throw new ExternalOrderSqliteAuthorityException("Duplicate schema column.");
        }
        // The count check catches extra columns. The loop below cannot see them because it only
        // looks up expected names; for example, one added nullable column fails here.
        if (actual.Count != expected.Count) throw new ExternalOrderSqliteAuthorityException("Schema column count mismatch.");
        foreach (var column in expected) if (!actual.TryGetValue(column.Name, out var got) || got.Type != column.Type || got.NotNull != column.NotNull || got.Pk != column.Pk) throw new ExternalOrderSqliteAuthorityException("Schema descriptor mismatch.");
    }
    /// <summary>
    /// Descriptor shorthand: by default a NOT NULL TEXT column outside the primary key. pk gives
    /// the 1-based position in the key.
    /// </summary>
    private static Column C(string n, string t = "TEXT", bool nn = true, int pk = 0) => new(n, t, nn, pk);
    /// <summary>
    /// Matches schema_meta as created by EnsureSchema; key is the single-column primary key.
    /// </summary>
    private static readonly Column[] Meta = [C("key", pk: 1), C("value")];
    /// <summary>
    /// Authority row descriptor. The three ids form the key in that order, and version is INTEGER.
    /// Only the five supplier reference columns and notification_id may be NULL. Every other column
    /// is NOT NULL TEXT, so values absent before a preview are stored as empty strings, and
    /// preview_evidence_id as a GUID that parses to Guid.Empty.
    /// </summary>
    private static readonly Column[] Authority = [C("tenant_id", pk: 1), C("project_id", pk: 2), C("order_id", pk: 3), C("version", "INTEGER"), C("supplier_authority", nn: false), C("partner_id", nn: false), C("branch_id", nn: false), C("contact_id", nn: false), C("supplier_version", nn: false), C("supplier_display"), C("masked_recipient"), C("supplier_authority_version"), C("supplier_authority_fingerprint"), C("notification_id", nn: false), C("notification_state"), C("preview_content_hash"), C("recipient_hash"), C("template_id"), C("template_version"), C("source_fingerprint"), C("manifest_fingerprint"), C("preview_evidence_id"), C("artifact_receipt_fingerprint"), C("artifact_key_version"), C("artifact_policy_version")];
    /// <summary>
    /// Idempotency log descriptor: keyed by the three ids plus operation_id, so there is one row
    /// per operation. Each row holds the command name, the intent fingerprint, the outcome, the
    /// resulting version, and the JSON snapshot with its hash.
    /// </summary>
    private static readonly Column[] Operations = [C("tenant_id", pk: 1), C("project_id", pk: 2), C("order_id", pk: 3), C("operation_id", pk: 4), C("command"), C("intent"), C("outcome"), C("result_version", "INTEGER"), C("snapshot_json"), C("snapshot_hash")];
    /// <summary>
    /// Turns the reader's current row into a snapshot and enforces the rules for its state. Any
    /// parse failure, cast failure or broken rule surfaces as "Corrupt authority row." with the
    /// cause. Every access is by index 0 to 24, so callers must select the columns in the order of
    /// the SELECT in ReadAsync and ReadAuthority.
    /// </summary>
    private static ExternalOrderAuthoritySnapshot Map(SqliteDataReader r, TenantId t, ResourceId p, ExternalOrderId o)
    {
        try
        {
            // Stored ids must parse as GUIDs and equal the requested scope. A mismatch is treated
            // as corruption, not as a missing row.
            var dbTenant = Guid.Parse(r.GetString(0)); var dbProject = Guid.Parse(r.GetString(1)); var dbOrder = Guid.Parse(r.GetString(2)); if (dbTenant != t.Value || dbProject != p.Value || dbOrder != o.Value) throw new FormatException();
            // Versions start at 1; 0 or a negative stored version marks the row as corrupt.
            var dbVersion = r.GetInt64(3); if (dbVersion < 1) throw new FormatException();
            // Range(4, 5) yields indexes 4, 5, 6, 7 and 8, the five supplier reference columns,
            // and they must be either all NULL or all set. For example, NULL only in branch_id
            // fails, because Any is true while All is false.
            var nulls = Enumerable.Range(4, 5).Select(r.IsDBNull).ToArray(); if (nulls.Any(x => x) != nulls.All(x => x)) throw new FormatException();
            // nulls[0] stands for all five columns, since the check above made them agree.
            ExternalSupplierRef? supplier = null; if (!nulls[0])
            {
                var authority = r.GetString(4); var partner = r.GetString(5); var branch = r.GetString(6); var contact = r.GetString(7); var version = r.GetString(8);
                // Each part must be non-blank with no surrounding whitespace. The five values fill
                // the reference in column order.
                var values = new[] { authority, partner, branch, contact, version }; if (values.Any(x => !Canonical(x))) throw new FormatException(); supplier = new(authority, partner, branch, contact, version);
            }
            // These four NOT NULL columns are read as they are; whether they must be empty or
            // well-formed is decided by state below.
            var display = r.GetString(9); var masked = r.GetString(10); var authorityVersion = r.GetString(11); var fingerprint = r.GetString(12);
            NotificationId? notification = null; if (!r.IsDBNull(13))
            {
                // A present notification id must be a real GUID and never Guid.Empty.
                var guid = Guid.Parse(r.GetString(13)); if (guid == Guid.Empty) throw new FormatException(); notification = new(guid);
            }
            // The state text must name a defined member exactly. The parse is case-sensitive. The
            // round-trip check also rejects forms that Enum.TryParse accepts, such as a numeric
            // string, a comma-separated list or padding whitespace, because ToString would not
            // reproduce them.
            var rawState = r.GetString(14); if (!Enum.TryParse<ExternalNotificationState>(rawState, false, out var state) || !Enum.IsDefined(state) || state.ToString() != rawState) throw new FormatException();
            var preview = r.GetString(15); var recipient = r.GetString(16); var template = r.GetString(17); var templateVersion = r.GetString(18); var source = r.GetString(19); var manifest = r.GetString(20);
            // preview_evidence_id must parse as a GUID in every state; the state rules below
            // decide whether it must be empty.
            var evidenceId = Guid.Parse(r.GetString(21)); var artifact = r.GetString(22); var keyVersion = r.GetString(23); var policyVersion = r.GetString(24);
            // The nine preview and artifact text columns, grouped so that the empty-before-preview
            // checks can test them together.
            var fields = new[] { preview, recipient, template, templateVersion, source, manifest, artifact, keyVersion, policyVersion };
            // The enum's default (zero) state means nothing has been chosen yet. Supplier,
            // notification, presentation and preview columns must all be empty, and the evidence
            // id must be Guid.Empty.
            if (state == default)
            {
                if (supplier is not null || notification is not null || fields.Any(x => x.Length != 0) || evidenceId != Guid.Empty || display.Length != 0 || masked.Length != 0 || authorityVersion.Length != 0 || fingerprint.Length != 0) throw new FormatException();
            }
            else if (state == ExternalNotificationState.Draft)
            {
                // Draft means a supplier is chosen, its presentation passes SupplierPresentation,
                // and supplier_authority_version equals the reference's own version. No
                // notification or preview data may exist yet.
                if (supplier is null || authorityVersion != supplier.Version || notification is not null || fields.Any(x => x.Length != 0) || evidenceId != Guid.Empty || !SupplierPresentation(display, masked, authorityVersion, fingerprint)) throw new FormatException();
            }
            else
            {
                // Every later state, such as PreviewReady, Queued or Cancelled, needs the
                // supplier, a notification id and a non-empty evidence id. The hashes and
                // fingerprints must each be 64 uppercase hex characters, and the template and
                // version strings must be canonical.
                if (supplier is null || authorityVersion != supplier.Version || notification is null || evidenceId == Guid.Empty || !SupplierPresentation(display, masked, authorityVersion, fingerprint) || !Hash(preview) || !Hash(recipient) || !Canonical(template) || !Canonical(templateVersion) || !Hash(source) || !Hash(manifest) || !Hash(artifact) || !Canonical(keyVersion) || !Canonical(policyVersion)) throw new FormatException();
            }
            // Reached only after every rule for the row's state has passed, so a snapshot returned
            // from Map always satisfies them.
            var entityVersion = new EntityVersion(dbVersion);
            return new ExternalOrderAuthoritySnapshot(t, p, o, entityVersion, supplier, display, masked, authorityVersion, fingerprint, notification, state, preview, recipient, template, templateVersion, source, manifest, evidenceId, artifact, keyVersion, policyVersion);
        }
        catch (Exception exception)
        {
            throw new ExternalOrderSqliteAuthorityException("Corrupt authority row.", exception);
        }
    }
    /// <summary>
    /// True for a string that is neither null, empty nor whitespace-only and has no leading or
    /// trailing whitespace. "A-1" passes; " A-1" and "" fail.
    /// </summary>
    private static bool Canonical(string value)
        => !string.IsNullOrWhiteSpace(value) && value == value.Trim();
    /// <summary>
    /// Exactly 64 uppercase hex digits, the shape Convert.ToHexString gives a 32-byte SHA-256
    /// digest. Lowercase hex fails.
    /// </summary>
    private static bool Hash(string value)
        => value.Length == 64 && value.All(x => (x is >= '0' and <= '9') || (x is >= 'A' and <= 'F'));
    /// <summary>
    /// Checks the display fields stored with a chosen supplier: a canonical display name and
    /// version, a canonical masked recipient with no '@' and no line breaks, and a fingerprint in
    /// Hash form.
    /// </summary>
    private static bool SupplierPresentation(string display, string masked, string version, string fingerprint)
        => Canonical(display) && Canonical(masked) && !masked.Contains('@') && !masked.Contains('\r') && !masked.Contains('\n')
        && Canonical(version) && Hash(fingerprint);
    /// <summary>
    /// After an in-memory input check, routes by command kind to one of three write paths; a failed
    /// check returns ValidationFailed without opening a connection. Committed and Replayed carry a
    /// snapshot. Conflict covers a stale version, a lost compare-and-swap, a reused operation id
    /// with another intent, and SQLite busy or locked errors. Unavailable covers other failures
    /// before commit.
    /// </summary>
    public async Task<ExternalOrderStoreReceipt> ExecuteAsync(ExternalOrderStoreKey key, ExternalOrderStoreCommand command, CancellationToken ct)
    {
        if (command.Kind == ExternalOrderStoreCommandKind.CancelQueued)
            return CancelInputExact(key, command) ? await CancelQueuedAsync(key, command, ct) : new(ExternalOrderStoreOutcome.ValidationFailed, null, key.IntentFingerprint, 0, 0, 0);
        // Reads the time once, from the injected clock when one is present, and judges both
        // preview receipts' windows against that single value.
        if (command.Kind == ExternalOrderStoreCommandKind.Preview)
            return PreviewInputExact(key, command, clock?.UtcNow ?? DateTimeOffset.UtcNow) ? await PreviewReadyAsync(key, command, ct) : new(ExternalOrderStoreOutcome.ValidationFailed, null, key.IntentFingerprint, 0, 0, 0);
        // Any kind other than the three handled here is a validation failure, as is a selection
        // that fails SelectInputExact.
        if (command.Kind != ExternalOrderStoreCommandKind.SelectSupplier || !SelectInputExact(key, command)) return new(ExternalOrderStoreOutcome.ValidationFailed, null, key.IntentFingerprint, 0, 0, 0);
        // Set just before CommitAsync. A failure during or after the commit is then rethrown
        // instead of being mapped to Conflict or Unavailable.
        var committed = false;
        try
        {
            ct.ThrowIfCancellationRequested();
            // Non-null here because SelectInputExact has returned true.
            var selected = command.VerifiedSupplier!;
            await using var c = factory() ?? throw new ExternalOrderSqliteAuthorityException("Connection unavailable.");
            await c.OpenAsync(ct);
            // Set OFF explicitly because ReadAsync turns query_only ON and this path has to write;
            // the setting applies per connection.
            await using (var pragma = c.CreateCommand()) { pragma.CommandText = "PRAGMA query_only=OFF"; await pragma.ExecuteNonQueryAsync(ct); }
            await Verify(c, ct);
            // The operations table is verified only on write paths, since only they read or insert
            // operation records.
            await VerifyTable(c, "external_order_operations", Operations, ct);
            // Serializable with deferred set to false starts an immediate transaction, so the
            // write lock is held before the idempotency read. A competing writer gets SQLite busy
            // (5) or locked (6), which the catch maps to Conflict. Returning without commit
            // disposes the transaction, which rolls it back.
            await using var tx = c.BeginTransaction(System.Data.IsolationLevel.Serializable, false);
            // The operation lookup comes first, so an operation id seen before returns its
            // recorded result instead of applying the change again.
            var existing = await ReadOperation(c, tx, key, ct);
            // The positional pattern matches only a non-null tuple, so this branch runs only when
            // an operation row exists.
            if (existing is var (storedCommand, storedIntent, outcome, resultVersion, json, hash))
            {
                // A reused operation id with a different command or intent is a conflict. The
                // receipt carries the stored intent, not the requested one.
                if (storedCommand != key.Command || storedIntent != key.IntentFingerprint) return new(ExternalOrderStoreOutcome.Conflict, null, storedIntent, 0, 0, 0);
                var replay = JsonSerializer.Deserialize<ExternalOrderAuthoritySnapshot>(json);
                // The stored JSON must come back identical after a serialize round trip and hash
                // to the stored value. It must describe a Draft row for this scope holding the
                // requested supplier, and carry version expected + 1 equal to result_version; for
                // an expected version 4, both must be 5. Any failure throws and ends as
                // Unavailable.
                if (outcome != "Committed" || replay is null || JsonSerializer.Serialize(replay) != json || HashText(json) != hash || !SnapshotExact(replay, key) || !SnapshotMatchesSupplier(replay, selected) || replay.Version.Value != key.ExpectedVersion.Value + 1 || replay.Version.Value != resultVersion) throw new ExternalOrderSqliteAuthorityException("Corrupt operation replay.");
                // Nothing was changed on this branch; committing only ends the transaction that
                // held the write lock.
                await tx.CommitAsync(ct); return new(ExternalOrderStoreOutcome.Replayed, replay, key.IntentFingerprint, 0, 0, 0);
            }
            // Read inside the locked transaction after the operation lookup, so the version
            // compared below is the one the update will see.
            var current = await ReadAuthority(c, tx, key, ct);
            if (current is null) return new(ExternalOrderStoreOutcome.NotFound, null, key.IntentFingerprint, 0, 0, 0);
            // A stale expected version is a conflict, returned together with the current snapshot.
            if (current.Version != key.ExpectedVersion) return new(ExternalOrderStoreOutcome.Conflict, current, key.IntentFingerprint, 0, 0, 0);
            // Only an order with no notification, in NotCreated or Draft, may have its supplier
            // chosen or changed; any later state is a validation failure.
            if (current.NotificationState is not (ExternalNotificationState.NotCreated or ExternalNotificationState.Draft) || current.NotificationId is not null)
                return new(ExternalOrderStoreOutcome.ValidationFailed, current, key.IntentFingerprint, 0, 0, 0);
            var supplier = selected.Supplier;
            await using var cas = c.CreateCommand(); cas.Transaction = tx;
            // This is a compare-and-swap. The WHERE clause repeats the version, NotCreated or Draft
            // state and null notification checks made above, so a row changed between the read and
            // this write updates zero rows. A first selection moves the order to Draft.
            cas.CommandText = "UPDATE external_order_authority SET version=version+1,notification_state='Draft',supplier_authority=$a,partner_id=$p_id,branch_id=$b,contact_id=$co,supplier_version=$v,supplier_display=$display,masked_recipient=$masked,supplier_authority_version=$av,supplier_authority_fingerprint=$fp WHERE tenant_id=$t AND project_id=$p AND order_id=$o AND version=$ev AND notification_state IN ('NotCreated','Draft') AND notification_id IS NULL";
            // The five reference parts go to the supplier columns in the order Map reads them back
            // as indexes 4 to 8. The receipt's presentation fields fill columns 9 to 12.
            cas.Parameters.AddWithValue("$a", supplier.Authority);
            cas.Parameters.AddWithValue("$p_id", supplier.PartnerId);
            cas.Parameters.AddWithValue("$b", supplier.BranchId);
            cas.Parameters.AddWithValue("$co", supplier.ContactId);
            cas.Parameters.AddWithValue("$v", supplier.Version);
            cas.Parameters.AddWithValue("$display", selected.DisplayName);
            cas.Parameters.AddWithValue("$masked", selected.MaskedRecipient);
            cas.Parameters.AddWithValue("$av", selected.AuthorityVersion);
            cas.Parameters.AddWithValue("$fp", selected.Fingerprint);
            // Scope binds $t, $p and $o in Guid "D" form. $ev is the caller's expected version,
            // which the WHERE clause compares with the stored version.
            Scope(cas, key); cas.Parameters.AddWithValue("$ev", key.ExpectedVersion.Value);
            // Zero rows means the guard failed at write time; this is reported as Conflict with no
            // snapshot.
            if (await cas.ExecuteNonQueryAsync(ct) != 1) return new(ExternalOrderStoreOutcome.Conflict, null, key.IntentFingerprint, 0, 0, 0);
            // The readback goes through Map, so the written values must also pass the Draft rules.
            // Every written field is then compared, and any difference throws, which rolls back
            // the update.
            var next = await ReadAuthority(c, tx, key, ct);
            if (next is null || next.Version.Value != key.ExpectedVersion.Value + 1 || next.NotificationState != ExternalNotificationState.Draft
                || next.Supplier != supplier || next.SupplierDisplay != selected.DisplayName || next.MaskedRecipientDisplay != selected.MaskedRecipient
                || next.SupplierAuthorityVersion != selected.AuthorityVersion || next.SupplierAuthorityFingerprint != selected.Fingerprint) throw new ExternalOrderSqliteAuthorityException("CAS readback mismatch.");
            // The snapshot is stored as JSON with its SHA-256 hex hash; a later replay
            // re-serializes and rehashes it to detect any change.
            var snapshot = JsonSerializer.Serialize(next); var snapshotHash = HashText(snapshot);
            await using var insert = c.CreateCommand(); insert.Transaction = tx;
            // Runs in the same transaction as the update, so the row change and its operation
            // record commit together or not at all.
            insert.CommandText = "INSERT INTO external_order_operations(tenant_id,project_id,order_id,operation_id,command,intent,outcome,result_version,snapshot_json,snapshot_hash) VALUES($t,$p,$o,$op,$c,$i,'Committed',$v,$j,$h)";
            Scope(insert, key); insert.Parameters.AddWithValue("$op", key.OperationId.Value); insert.Parameters.AddWithValue("$c", key.Command); insert.Parameters.AddWithValue("$i", key.IntentFingerprint); insert.Parameters.AddWithValue("$v", next.Version.Value); insert.Parameters.AddWithValue("$j", snapshot); insert.Parameters.AddWithValue("$h", snapshotHash);
            // Anything other than one inserted row aborts the transaction.
            if (await insert.ExecuteNonQueryAsync(ct) != 1) throw new ExternalOrderSqliteAuthorityException("Operation insert failed.");
            committed = true;
            // Only the Committed receipts in this class use the trailing counts 1, 0, 0; every
            // other receipt uses 0, 0, 0.
            await tx.CommitAsync(ct); return new(ExternalOrderStoreOutcome.Committed, next, key.IntentFingerprint, 1, 0, 0);
        }
        catch (OperationCanceledException) { throw; }
        catch when (committed) { throw; }
        catch (Microsoft.Data.Sqlite.SqliteException exception) when (exception.SqliteErrorCode is 5 or 6) { return new(ExternalOrderStoreOutcome.Conflict, null, key.IntentFingerprint, 0, 0, 0); }
        catch { return new(ExternalOrderStoreOutcome.Unavailable, null, key.IntentFingerprint, 0, 0, 0); }
    }
    /// <summary>
    /// Moves a Draft order to PreviewReady with the same transaction, replay, compare-and-swap and
    /// operation-record steps as supplier selection. The row must be an exact Draft for the
    /// verified supplier. The update writes a new notification id plus the manifest and artifact
    /// fields. Callers must have passed PreviewInputExact, which makes the supplier, manifest and
    /// artifact non-null.
    /// </summary>
    private async Task<ExternalOrderStoreReceipt> PreviewReadyAsync(ExternalOrderStoreKey key, ExternalOrderStoreCommand command, CancellationToken ct)
    {
        // Same role as in ExecuteAsync: once set, a failure in or after the commit is rethrown
        // rather than mapped.
        var committed = false;
        try
        {
            await using var c = factory() ?? throw new ExternalOrderSqliteAuthorityException("Connection unavailable.");
            await c.OpenAsync(ct);
            // query_only is set OFF for the same reason as on the selection path.
            await using (var pragma = c.CreateCommand()) { pragma.CommandText = "PRAGMA query_only=OFF"; await pragma.ExecuteNonQueryAsync(ct); }
            await Verify(c, ct);
            await VerifyTable(c, "external_order_operations", Operations, ct);
            // Immediate transaction; busy or locked errors from a competing writer become
            // Conflict.
            await using var tx = c.BeginTransaction(System.Data.IsolationLevel.Serializable, false);
            var existing = await ReadOperation(c, tx, key, ct);
            if (existing is var (storedCommand, storedIntent, outcome, resultVersion, json, hash))
            {
                if (storedCommand != key.Command || storedIntent != key.IntentFingerprint) return new(ExternalOrderStoreOutcome.Conflict, null, storedIntent, 0, 0, 0);
                var replay = JsonSerializer.Deserialize<ExternalOrderAuthoritySnapshot>(json);
                // Replay uses PreviewSnapshotExact, which accepts any non-empty notification id.
                // The id is generated when the operation first runs, so the replay returns that
                // original id.
                if (outcome != "Committed" || replay is null || JsonSerializer.Serialize(replay) != json || HashText(json) != hash || !PreviewSnapshotExact(replay, key, command) || replay.Version.Value != key.ExpectedVersion.Value + 1 || replay.Version.Value != resultVersion) throw new ExternalOrderSqliteAuthorityException("Corrupt operation replay.");
                await tx.CommitAsync(ct); return new(ExternalOrderStoreOutcome.Replayed, replay, key.IntentFingerprint, 0, 0, 0);
            }
            var current = await ReadAuthority(c, tx, key, ct);
            if (current is null) return new(ExternalOrderStoreOutcome.NotFound, null, key.IntentFingerprint, 0, 0, 0);
            if (current.Version != key.ExpectedVersion) return new(ExternalOrderStoreOutcome.Conflict, current, key.IntentFingerprint, 0, 0, 0);
            // Besides the version, the row must be an exact Draft with no notification or preview
            // data, and its supplier and presentation must equal the verified receipt. Otherwise
            // the result is ValidationFailed with the current snapshot.
            if (current.NotificationState != ExternalNotificationState.Draft || !SnapshotExact(current, key) || !SnapshotMatchesSupplier(current, command.VerifiedSupplier!))
                return new(ExternalOrderStoreOutcome.ValidationFailed, current, key.IntentFingerprint, 0, 0, 0);
            // The notification id is generated here, so each preview that is not a replay gets a
            // new one.
            var notification = new NotificationId(Guid.NewGuid()); var manifest = command.PreviewManifest!; var artifact = command.PreviewArtifact!;
            await using var cas = c.CreateCommand(); cas.Transaction = tx;
            // The WHERE clause repeats the version and Draft checks, so a row changed since the
            // read updates zero rows. The manifest's BodyHash is stored as preview_content_hash.
            cas.CommandText = "UPDATE external_order_authority SET version=version+1,notification_id=$n,notification_state='PreviewReady',preview_content_hash=$body,recipient_hash=$recipient,template_id=$template,template_version=$templateVersion,source_fingerprint=$source,manifest_fingerprint=$manifest,preview_evidence_id=$evidence,artifact_receipt_fingerprint=$artifact,artifact_key_version=$keyVersion,artifact_policy_version=$policyVersion WHERE tenant_id=$t AND project_id=$p AND order_id=$o AND version=$ev AND notification_state='Draft'";
            cas.Parameters.AddWithValue("$n", notification.Value.ToString("D"));
            cas.Parameters.AddWithValue("$body", manifest.BodyHash);
            cas.Parameters.AddWithValue("$recipient", manifest.RecipientHash);
            cas.Parameters.AddWithValue("$template", manifest.TemplateId);
            cas.Parameters.AddWithValue("$templateVersion", manifest.TemplateVersion);
            cas.Parameters.AddWithValue("$source", manifest.SourceFingerprint);
            cas.Parameters.AddWithValue("$manifest", manifest.ManifestFingerprint);
            // Stored in "D" form; Map parses it back and requires it to be non-empty once past
            // Draft.
            cas.Parameters.AddWithValue("$evidence", artifact.EvidenceId.ToString("D"));
            cas.Parameters.AddWithValue("$artifact", artifact.ReceiptFingerprint);
            cas.Parameters.AddWithValue("$keyVersion", artifact.KeyVersion);
            cas.Parameters.AddWithValue("$policyVersion", artifact.ProtectionPolicyVersion);
            Scope(cas, key); cas.Parameters.AddWithValue("$ev", key.ExpectedVersion.Value);
            if (await cas.ExecuteNonQueryAsync(ct) != 1) return new(ExternalOrderStoreOutcome.Conflict, null, key.IntentFingerprint, 0, 0, 0);
            // Map applies the rules for states past Draft to the readback before the
            // field-by-field comparison below.
            var next = await ReadAuthority(c, tx, key, ct);
            if (next is null) throw new ExternalOrderSqliteAuthorityException("CAS readback missing.");
            // Every stored preview field must equal the command's, and the version must be exactly
            // expected + 1.
            if (!PreviewSnapshotExact(next, key, command) || next.Version.Value != key.ExpectedVersion.Value + 1) throw new ExternalOrderSqliteAuthorityException("CAS readback mismatch.");
            var snapshot = JsonSerializer.Serialize(next); var snapshotHash = HashText(snapshot);
            await using var insert = c.CreateCommand(); insert.Transaction = tx;
            // The record is inserted in the same transaction as the update, so both commit
            // together.
            insert.CommandText = "INSERT INTO external_order_operations(tenant_id,project_id,order_id,operation_id,command,intent,outcome,result_version,snapshot_json,snapshot_hash) VALUES($t,$p,$o,$op,$c,$i,'Committed',$v,$j,$h)";
            Scope(insert, key); insert.Parameters.AddWithValue("$op", key.OperationId.Value); insert.Parameters.AddWithValue("$c", key.Command); insert.Parameters.AddWithValue("$i", key.IntentFingerprint); insert.Parameters.AddWithValue("$v", next.Version.Value); insert.Parameters.AddWithValue("$j", snapshot); insert.Parameters.AddWithValue("$h", snapshotHash);
            if (await insert.ExecuteNonQueryAsync(ct) != 1) throw new ExternalOrderSqliteAuthorityException("Operation insert failed.");
            committed = true;
            // The receipt carries the read-back snapshot with the new notification id.
            await tx.CommitAsync(ct); return new(ExternalOrderStoreOutcome.Committed, next, key.IntentFingerprint, 1, 0, 0);
        }
        catch (OperationCanceledException) { throw; }
        catch when (committed) { throw; }
        catch (Microsoft.Data.Sqlite.SqliteException exception) when (exception.SqliteErrorCode is 5 or 6) { return new(ExternalOrderStoreOutcome.Conflict, null, key.IntentFingerprint, 0, 0, 0); }
        catch { return new(ExternalOrderStoreOutcome.Unavailable, null, key.IntentFingerprint, 0, 0, 0); }
    }
    /// <summary>
    /// Moves a Queued notification to Cancelled when the stored notification id equals the
    /// command's. Only the version and the state change. Transaction, replay and error handling
    /// follow the other write paths.
    /// </summary>
    private async Task<ExternalOrderStoreReceipt> CancelQueuedAsync(ExternalOrderStoreKey key, ExternalOrderStoreCommand command, CancellationToken ct)
    {
        var committed = false;
        try
        {
            await using var c = factory() ?? throw new ExternalOrderSqliteAuthorityException("Connection unavailable.");
            await c.OpenAsync(ct);
            await using (var pragma = c.CreateCommand()) { pragma.CommandText = "PRAGMA query_only=OFF"; await pragma.ExecuteNonQueryAsync(ct); }
            await Verify(c, ct);
            await VerifyTable(c, "external_order_operations", Operations, ct);
            await using var tx = c.BeginTransaction(System.Data.IsolationLevel.Serializable, false);
            var existing = await ReadOperation(c, tx, key, ct);
            if (existing is var (storedCommand, storedIntent, outcome, resultVersion, json, hash))
            {
                if (storedCommand != key.Command || storedIntent != key.IntentFingerprint) return new(ExternalOrderStoreOutcome.Conflict, null, storedIntent, 0, 0, 0);
                var replay = JsonSerializer.Deserialize<ExternalOrderAuthoritySnapshot>(json);
                // Unlike the other replays, this one reads the stored row, which must still equal
                // the recorded snapshot. A cancel can therefore be replayed only while nothing has
                // changed the row since.
                var stored = await ReadAuthority(c, tx, key, ct);
                // Record equality compares every field. The snapshot must carry version expected +
                // 1 and result_version, state Cancelled, and the requested notification id.
                if (outcome != "Committed" || replay is null || stored != replay || JsonSerializer.Serialize(replay) != json || HashText(json) != hash || replay.TenantId != key.TenantId || replay.ProjectId != key.ProjectId || replay.OrderId != key.OrderId || replay.Version.Value != key.ExpectedVersion.Value + 1 || replay.Version.Value != resultVersion || replay.NotificationState != ExternalNotificationState.Cancelled || replay.NotificationId != command.NotificationId)
                    throw new ExternalOrderSqliteAuthorityException("Corrupt cancel replay.");
                await tx.CommitAsync(ct); return new(ExternalOrderStoreOutcome.Replayed, replay, key.IntentFingerprint, 0, 0, 0);
            }
            var current = await ReadAuthority(c, tx, key, ct);
            if (current is null) return new(ExternalOrderStoreOutcome.NotFound, null, key.IntentFingerprint, 0, 0, 0);
            if (current.Version != key.ExpectedVersion) return new(ExternalOrderStoreOutcome.Conflict, current, key.IntentFingerprint, 0, 0, 0);
            // Only a Queued notification with the same id may be cancelled; any other state or id
            // is a validation failure.
            if (current.NotificationState != ExternalNotificationState.Queued || current.NotificationId != command.NotificationId)
                return new(ExternalOrderStoreOutcome.ValidationFailed, current, key.IntentFingerprint, 0, 0, 0);
            await using var cas = c.CreateCommand(); cas.Transaction = tx;
            cas.CommandText = "UPDATE external_order_authority SET version=version+1,notification_state='Cancelled' WHERE tenant_id=$t AND project_id=$p AND order_id=$o AND version=$ev AND notification_state='Queued' AND notification_id=$n";
            // The notification id is bound in "D" form, the same text form in which the preview
            // path wrote it.
            Scope(cas, key); cas.Parameters.AddWithValue("$ev", key.ExpectedVersion.Value); cas.Parameters.AddWithValue("$n", command.NotificationId.Value.Value.ToString("D"));
            if (await cas.ExecuteNonQueryAsync(ct) != 1) return new(ExternalOrderStoreOutcome.Conflict, null, key.IntentFingerprint, 0, 0, 0);
            var next = await ReadAuthority(c, tx, key, ct);
            if (next is null) throw new ExternalOrderSqliteAuthorityException("Cancel readback missing.");
            // The expected result is the pre-update row with only the version and state changed.
            // For version 7 that means version 8 and Cancelled; any other difference in the
            // readback throws.
            var expected = current with { Version = new EntityVersion(current.Version.Value + 1), NotificationState = ExternalNotificationState.Cancelled };
            if (next != expected) throw new ExternalOrderSqliteAuthorityException("Cancel readback mismatch.");
            var snapshot = JsonSerializer.Serialize(next); var snapshotHash = HashText(snapshot);
            await using var insert = c.CreateCommand(); insert.Transaction = tx;
            insert.CommandText = "INSERT INTO external_order_operations(tenant_id,project_id,order_id,operation_id,command,intent,outcome,result_version,snapshot_json,snapshot_hash) VALUES($t,$p,$o,$op,$c,$i,'Committed',$v,$j,$h)";
            Scope(insert, key); insert.Parameters.AddWithValue("$op", key.OperationId.Value); insert.Parameters.AddWithValue("$c", key.Command); insert.Parameters.AddWithValue("$i", key.IntentFingerprint); insert.Parameters.AddWithValue("$v", next.Version.Value); insert.Parameters.AddWithValue("$j", snapshot); insert.Parameters.AddWithValue("$h", snapshotHash);
            // Anything other than one inserted row aborts the transaction before commit.
            if (await insert.ExecuteNonQueryAsync(ct) != 1) throw new ExternalOrderSqliteAuthorityException("Cancel operation insert failed.");
            committed = true;
            await tx.CommitAsync(ct); return new(ExternalOrderStoreOutcome.Committed, next, key.IntentFingerprint, 1, 0, 0);
        }
        catch (OperationCanceledException) { throw; }
        catch when (committed) { throw; }
        catch (Microsoft.Data.Sqlite.SqliteException exception) when (exception.SqliteErrorCode is 5 or 6) { return new(ExternalOrderStoreOutcome.Conflict, null, key.IntentFingerprint, 0, 0, 0); }
        catch { return new(ExternalOrderStoreOutcome.Unavailable, null, key.IntentFingerprint, 0, 0, 0); }
    }
    /// <summary>
    /// Binds the three scope ids as $t, $p and $o in Guid "D" form, the text form every statement
    /// here compares against.
    /// </summary>
    private static void Scope(SqliteCommand q, ExternalOrderStoreKey key) { q.Parameters.AddWithValue("$t", key.TenantId.Value.ToString("D")); q.Parameters.AddWithValue("$p", key.ProjectId.Value.ToString("D")); q.Parameters.AddWithValue("$o", key.OrderId.Value.ToString("D")); }
    /// <summary>
    /// Returns the operation record for the key's operation id within the caller's transaction, or
    /// null when there is none. A second matching row throws.
    /// </summary>
    private static async Task<(string Command, string Intent, string Outcome, long ResultVersion, string Json, string Hash)?> ReadOperation(SqliteConnection c, SqliteTransaction tx, ExternalOrderStoreKey key, CancellationToken ct)
    {
        await using var q = c.CreateCommand(); q.Transaction = tx;
        q.CommandText = "SELECT command,intent,outcome,result_version,snapshot_json,snapshot_hash FROM external_order_operations WHERE tenant_id=$t AND project_id=$p AND order_id=$o AND operation_id=$op";
        Scope(q, key); q.Parameters.AddWithValue("$op", key.OperationId.Value);
        await using var r = await q.ExecuteReaderAsync(ct); if (!await r.ReadAsync(ct)) return null;
        // Fields are taken in the SELECT's column order; all six columns are NOT NULL by the
        // verified schema.
        var row = (r.GetString(0), r.GetString(1), r.GetString(2), r.GetInt64(3), r.GetString(4), r.GetString(5));
        if (await r.ReadAsync(ct)) throw new ExternalOrderSqliteAuthorityException("Duplicate operation.");
        return row;
    }
    private static async Task<ExternalOrderAuthoritySnapshot?> ReadAuthority(SqliteConnection c, SqliteTransaction tx, ExternalOrderStoreKey key, CancellationToken ct)
    {
        await using var q = c.CreateCommand(); q.Transaction = tx;
        q.CommandText = "SELECT tenant_id,project_id,order_id,version,supplier_authority,partner_id,branch_id,contact_id,supplier_version,supplier_display,masked_recipient,supplier_authority_version,supplier_authority_fingerprint,notification_id,notification_state,preview_content_hash,recipient_hash,template_id,template_version,source_fingerprint,manifest_fingerprint,preview_evidence_id,artifact_receipt_fingerprint,artifact_key_version,artifact_policy_version FROM external_order_authority WHERE tenant_id=$t AND project_id=$p AND order_id=$o";
        Scope(q, key);
        await using var r = await q.ExecuteReaderAsync(ct); if (!await r.ReadAsync(ct)) return null;
        var row = Map(r, key.TenantId, key.ProjectId, key.OrderId);
        if (await r.ReadAsync(ct)) throw new ExternalOrderSqliteAuthorityException("Duplicate authority row.");
        return row;
    }
    /// <summary>
    /// SHA-256 of the UTF-8 bytes as 64 uppercase hex characters, the form Hash accepts and
    /// snapshot_hash stores.
    /// </summary>
    private static string HashText(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
    /// <summary>
    /// True only for an exact Draft snapshot of the key's scope: a valid version, a supplier whose
    /// version equals supplier_authority_version, and a valid presentation. There must be no
    /// notification id, a Guid.Empty evidence id, and every preview and artifact field empty. It
    /// does not compare the supplier with any receipt.
    /// </summary>
    private static bool SnapshotExact(ExternalOrderAuthoritySnapshot s, ExternalOrderStoreKey k) => s.TenantId == k.TenantId && s.ProjectId == k.ProjectId && s.OrderId == k.OrderId && s.Version.IsValid && s.NotificationState == ExternalNotificationState.Draft && s.Supplier is not null && s.SupplierAuthorityVersion == s.Supplier.Version && SupplierPresentation(s.SupplierDisplay, s.MaskedRecipientDisplay, s.SupplierAuthorityVersion, s.SupplierAuthorityFingerprint) && s.NotificationId is null && s.PreviewContentHash.Length == 0 && s.RecipientHash.Length == 0 && s.TemplateId.Length == 0 && s.TemplateVersion.Length == 0 && s.SourceFingerprint.Length == 0 && s.ManifestFingerprint.Length == 0 && s.PreviewEvidenceId == Guid.Empty && s.ArtifactReceiptFingerprint.Length == 0 && s.ArtifactKeyVersion.Length == 0 && s.ArtifactPolicyVersion.Length == 0;
    /// <summary>
    /// Compares the stored supplier reference and its four presentation fields with a verified
    /// receipt by ordinary equality.
    /// </summary>
    private static bool SnapshotMatchesSupplier(ExternalOrderAuthoritySnapshot snapshot, ExternalSupplierAuthorityReceipt supplier)
        => snapshot.Supplier == supplier.Supplier && snapshot.SupplierDisplay == supplier.DisplayName && snapshot.MaskedRecipientDisplay == supplier.MaskedRecipient
        && snapshot.SupplierAuthorityVersion == supplier.AuthorityVersion && snapshot.SupplierAuthorityFingerprint == supplier.Fingerprint;
    /// <summary>
    /// True for a PreviewReady snapshot of the key's scope with a non-empty notification id, whose
    /// supplier, manifest and artifact fields equal the command's. The id itself is not compared.
    /// The command's supplier, manifest and artifact must be non-null.
    /// </summary>
    private static bool PreviewSnapshotExact(ExternalOrderAuthoritySnapshot s, ExternalOrderStoreKey k, ExternalOrderStoreCommand c)
    {
        var supplier = c.VerifiedSupplier; var manifest = c.PreviewManifest; var artifact = c.PreviewArtifact;
        return s.TenantId == k.TenantId && s.ProjectId == k.ProjectId && s.OrderId == k.OrderId && s.Version.IsValid
            && s.NotificationState == ExternalNotificationState.PreviewReady && s.NotificationId is { Value: var notification } && notification != Guid.Empty
            && SnapshotMatchesSupplier(s, supplier) && s.PreviewContentHash == manifest.BodyHash && s.RecipientHash == manifest.RecipientHash
            && s.TemplateId == manifest.TemplateId && s.TemplateVersion == manifest.TemplateVersion && s.SourceFingerprint == manifest.SourceFingerprint
            && s.ManifestFingerprint == manifest.ManifestFingerprint && s.PreviewEvidenceId == artifact.EvidenceId && s.ArtifactReceiptFingerprint == artifact.ReceiptFingerprint
            && s.ArtifactKeyVersion == artifact.KeyVersion && s.ArtifactPolicyVersion == artifact.ProtectionPolicyVersion;
    }

    /// <summary>
    /// In-memory check for supplier selection. All ids and the actor must be non-empty, and the
    /// operation id and expected version valid. The command name must be exactly
    /// "ExternalOrder.Supplier.Select", the intent fingerprint in Hash form, and the supplier
    /// receipt present with no preview parts or notification id.
    /// </summary>
    private static bool SelectInputExact(ExternalOrderStoreKey key, ExternalOrderStoreCommand command)
    {
        var supplier = command.VerifiedSupplier;
        if (key.TenantId.Value == Guid.Empty || key.ProjectId.Value == Guid.Empty || key.OrderId.Value == Guid.Empty || key.Actor.Value == Guid.Empty || !key.OperationId.IsValid || !key.ExpectedVersion.IsValid || key.Command != "ExternalOrder.Supplier.Select" || !Hash(key.IntentFingerprint) || supplier is null || command.PreviewManifest is not null || command.PreviewArtifact is not null || command.PreviewProtection is not null || command.NotificationId is not null) return false;
        // The receipt must be issued for this tenant, project, actor and order, and be active and
        // eligible. Its parts and presentation must be well-formed, and its AuthorityVersion must
        // equal the reference's own version. These are the same rules as SelectSupplierEnvelope.
        return supplier.TenantId == key.TenantId && supplier.ProjectId == key.ProjectId && supplier.ActorUserId == key.Actor
            && supplier.Scope.Tenant == key.TenantId && supplier.Scope.Project == key.ProjectId && supplier.Scope.Resource.Value == key.OrderId.Value
            && supplier.IsActive && supplier.IsEligible && Canonical(supplier.Supplier.Authority) && Canonical(supplier.Supplier.PartnerId) && Canonical(supplier.Supplier.BranchId) && Canonical(supplier.Supplier.ContactId) && Canonical(supplier.Supplier.Version) && supplier.AuthorityVersion == supplier.Supplier.Version && Canonical(supplier.DisplayName) && Canonical(supplier.MaskedRecipient) && !supplier.MaskedRecipient.Contains('@') && !supplier.MaskedRecipient.Contains('\r') && !supplier.MaskedRecipient.Contains('\n') && Canonical(supplier.AuthorityVersion) && Hash(supplier.Fingerprint);
    }


    /// <summary>
    /// In-memory check for cancellation. The key is checked as for selection but with command
    /// "ExternalOrder.Notification.CancelQueued". A non-empty notification id is required, with no
    /// supplier or preview parts. Kind is checked again even though ExecuteAsync routed on it.
    /// </summary>
    private static bool CancelInputExact(ExternalOrderStoreKey key, ExternalOrderStoreCommand command)
        => key.TenantId.Value != Guid.Empty && key.ProjectId.Value != Guid.Empty && key.OrderId.Value != Guid.Empty && key.Actor.Value != Guid.Empty
        && key.OperationId.IsValid && key.ExpectedVersion.IsValid && key.Command == "ExternalOrder.Notification.CancelQueued"
        && Hash(key.IntentFingerprint) && command.Kind == ExternalOrderStoreCommandKind.CancelQueued && command.NotificationId is { Value: var notification }
        && notification != Guid.Empty && command.VerifiedSupplier is null && command.PreviewManifest is null
        && command.PreviewArtifact is null && command.PreviewProtection is null;
    /// <summary>
    /// In-memory check for a preview. The supplier receipt, manifest, artifact receipt and
    /// protection receipt must all be present, bound to the key's scope and consistent with each
    /// other. Both time-limited receipts must be valid at now.
    /// </summary>
    private static bool PreviewInputExact(ExternalOrderStoreKey key, ExternalOrderStoreCommand command, DateTimeOffset now)
    {
        var supplier = command.VerifiedSupplier; var manifest = command.PreviewManifest; var artifact = command.PreviewArtifact; var protection = command.PreviewProtection;
        if (key.TenantId.Value == Guid.Empty || key.ProjectId.Value == Guid.Empty || key.OrderId.Value == Guid.Empty || key.Actor.Value == Guid.Empty || !key.OperationId.IsValid || !key.ExpectedVersion.IsValid || key.Command != "ExternalOrder.Notification.Preview" || !Hash(key.IntentFingerprint) || supplier is null || manifest is null || artifact is null || protection is null || command.NotificationId is not null) return false;
        // The manifest must name this key's scope, actor and operation, the verified supplier and
        // its fingerprint. Its own fingerprint must equal the value
        // ExternalOrderPreviewManifestHash recomputes; fingerprints are compared with Fixed.
        if (!SelectSupplierEnvelope(key, supplier) || manifest.TenantId != key.TenantId || manifest.ProjectId != key.ProjectId || manifest.OrderId != key.OrderId || manifest.ActorUserId != key.Actor || manifest.Scope.Tenant != key.TenantId || manifest.Scope.Project != key.ProjectId || manifest.Scope.Resource.Value != key.OrderId.Value || manifest.OperationId != key.OperationId || manifest.Supplier != supplier.Supplier || !Fixed(manifest.SupplierFingerprint, supplier.Fingerprint) || !Canonical(manifest.TemplateId) || !Canonical(manifest.TemplateVersion) || !Hash(manifest.SourceFingerprint) || !Hash(manifest.BodyHash) || !Hash(manifest.RecipientHash) || !Hash(manifest.ManifestFingerprint) || !Fixed(manifest.ManifestFingerprint, ManifestHash(manifest))) return false;
        // The artifact must repeat the manifest's scope and hashes and use AES-256-GCM. It must be
        // staged no later than now, expire after now, and live more than zero and at most 15
        // minutes; staged 10:00 and expiring 10:15 passes until 10:15. Its flags must show
        // encryption, access control, customer scope and separate keys with no plaintext fallback,
        // and its receipt fingerprint must match the recomputed one.
        if (artifact.SchemaVersion != "nws/external-order-preview-artifact/v1" || artifact.TenantId != key.TenantId || artifact.ProjectId != key.ProjectId || artifact.OrderId != key.OrderId || artifact.ActorUserId != key.Actor || artifact.Scope != manifest.Scope || artifact.OperationId != key.OperationId || artifact.EvidenceId == Guid.Empty || !Fixed(artifact.ManifestFingerprint, manifest.ManifestFingerprint) || !Fixed(artifact.BodyHash, manifest.BodyHash) || !Fixed(artifact.RecipientHash, manifest.RecipientHash) || artifact.ProtectionAlgorithm != "AES-256-GCM" || !Canonical(artifact.KeyVersion) || !Canonical(artifact.ProtectionPolicyVersion) || !Hash(artifact.CiphertextHash) || artifact.StagedAtUtc > now || artifact.ExpiresAtUtc <= now || artifact.ExpiresAtUtc <= artifact.StagedAtUtc || artifact.ExpiresAtUtc - artifact.StagedAtUtc > TimeSpan.FromMinutes(15) || !artifact.IsEncrypted || !artifact.IsAccessControlled || !artifact.IsCustomerScoped || !artifact.IsKeySeparated || artifact.PlaintextFallbackUsed || !Hash(artifact.ReceiptFingerprint) || !Fixed(artifact.ReceiptFingerprint, ArtifactHash(artifact))) return false;
        // The protection receipt is scoped by tenant and project only and must use the same key
        // and policy versions as the artifact. It must report main, WAL, journal, temp and backup
        // encryption and restricted access, and hold a window of at most 15 minutes around now.
        // Its fingerprint must equal the one ExternalOrderPreviewProtectionAuthority.Fingerprint
        // recomputes.
        return protection.SchemaVersion == "brilevio/external-order-preview-protection/v1" && protection.TenantId == key.TenantId && protection.ProjectId == key.ProjectId && protection.Purpose == "ExternalOrder.PreviewArtifact" && protection.Algorithm == "AES-256-GCM" && Canonical(protection.ProtectionVersion) && Canonical(protection.KeyVersion) && Canonical(protection.PolicyVersion) && protection.KeyVersion == artifact.KeyVersion && protection.PolicyVersion == artifact.ProtectionPolicyVersion && protection.IssuedAtUtc <= now && protection.ExpiresAtUtc > now && protection.ExpiresAtUtc > protection.IssuedAtUtc && protection.ExpiresAtUtc - protection.IssuedAtUtc <= TimeSpan.FromMinutes(15) && protection.MainEncrypted && protection.WalEncrypted && protection.JournalEncrypted && protection.TempEncrypted && protection.BackupEncrypted && protection.AclRestricted && protection.IsKeySeparated && !protection.PlaintextFallbackUsed && Hash(protection.ReceiptFingerprint) && Fixed(protection.ReceiptFingerprint, ExternalOrderPreviewProtectionAuthority.Fingerprint(protection));
    }
    /// <summary>
    /// Supplier receipt rules used by the preview check. The receipt must be issued for the key's
    /// tenant, project, actor and order, and be active and eligible, with canonical parts and
    /// AuthorityVersion equal to Supplier.Version. The masked recipient must have no '@' or line
    /// breaks, and the fingerprint must be in Hash form.
    /// </summary>
    private static bool SelectSupplierEnvelope(ExternalOrderStoreKey k, ExternalSupplierAuthorityReceipt s) => s.TenantId == k.TenantId && s.ProjectId == k.ProjectId && s.ActorUserId == k.Actor && s.Scope.Tenant == k.TenantId && s.Scope.Project == k.ProjectId && s.Scope.Resource.Value == k.OrderId.Value && s.IsActive && s.IsEligible && s.AuthorityVersion == s.Supplier.Version && Canonical(s.Supplier.Authority) && Canonical(s.Supplier.PartnerId) && Canonical(s.Supplier.BranchId) && Canonical(s.Supplier.ContactId) && Canonical(s.Supplier.Version) && Canonical(s.DisplayName) && Canonical(s.MaskedRecipient) && !s.MaskedRecipient.Contains('@') && !s.MaskedRecipient.Contains('\r') && !s.MaskedRecipient.Contains('\n') && Hash(s.Fingerprint);
    /// <summary>
    /// Recomputes the manifest fingerprint that the manifest's stored ManifestFingerprint must
    /// equal.
    /// </summary>
    private static string ManifestHash(ExternalOrderPreviewManifestReceipt m) => ExternalOrderPreviewManifestHash.Compute(m);
    /// <summary>
    /// The same fingerprint the authority service checks before the command reaches this store, so
    /// a receipt the service accepts is accepted here too.
    /// </summary>
    private static string ArtifactHash(ExternalOrderPreviewArtifactReceipt a) => ExternalOrderAuthorityService.ArtifactHash(a);
    /// <summary>
    /// Strings of equal length are compared over their ASCII bytes with FixedTimeEquals, whose
    /// running time does not depend on where they first differ. Different lengths return false at
    /// once.
    /// </summary>
    private static bool Fixed(string a, string b) => a.Length == b.Length && CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(a), Encoding.ASCII.GetBytes(b));
    /// <summary>
    /// One column as VerifyTable compares it: Type in upper case, and Pk as the 1-based primary-key
    /// position or 0.
    /// </summary>
    private sealed record Column(string Name, string Type, bool NotNull, int Pk);
    /// <summary>
    /// Creates the three tables this store verifies, in the exact column shape of Meta, Authority
    /// and Operations, and records the schema version once; an existing database keeps its stored
    /// version, so a different one still fails Verify.
    /// </summary>
    public static void EnsureSchema(SqliteConnection connection, string schemaVersion)
    {
        // The connection must already be open; it stays owned by the caller, and only the command
        // is disposed here.
        using var c = connection.CreateCommand();
        // These declarations must match the descriptors. Types are TEXT and INTEGER, NOT NULL
        // appears exactly where the descriptors require it, and the PRIMARY KEY lists give
        // positions 1, 2, 3, plus 4 for operation_id. Changing a column here without changing its
        // descriptor makes every call fail verification.
        c.CommandText = """
            CREATE TABLE IF NOT EXISTS schema_meta(key TEXT NOT NULL, value TEXT NOT NULL, PRIMARY KEY(key));
            CREATE TABLE IF NOT EXISTS external_order_authority(tenant_id TEXT NOT NULL, project_id TEXT NOT NULL, order_id TEXT NOT NULL, version INTEGER NOT NULL,
              supplier_authority TEXT, partner_id TEXT, branch_id TEXT, contact_id TEXT, supplier_version TEXT,
              supplier_display TEXT NOT NULL, masked_recipient TEXT NOT NULL, supplier_authority_version TEXT NOT NULL, supplier_authority_fingerprint TEXT NOT NULL,
              notification_id TEXT, notification_state TEXT NOT NULL, preview_content_hash TEXT NOT NULL, recipient_hash TEXT NOT NULL, template_id TEXT NOT NULL,
              template_version TEXT NOT NULL, source_fingerprint TEXT NOT NULL, manifest_fingerprint TEXT NOT NULL, preview_evidence_id TEXT NOT NULL,
              artifact_receipt_fingerprint TEXT NOT NULL, artifact_key_version TEXT NOT NULL, artifact_policy_version TEXT NOT NULL,
              PRIMARY KEY(tenant_id, project_id, order_id));
            CREATE TABLE IF NOT EXISTS external_order_operations(tenant_id TEXT NOT NULL, project_id TEXT NOT NULL, order_id TEXT NOT NULL, operation_id TEXT NOT NULL,
              command TEXT NOT NULL, intent TEXT NOT NULL, outcome TEXT NOT NULL, result_version INTEGER NOT NULL, snapshot_json TEXT NOT NULL, snapshot_hash TEXT NOT NULL,
              PRIMARY KEY(tenant_id, project_id, order_id, operation_id));
            INSERT OR IGNORE INTO schema_meta(key, value) VALUES('external_order_schema_version', $v);
            """;
        // Used only by the INSERT OR IGNORE. The value is not trimmed here while the constructor
        // trims its expected version, so a padded value stored here never matches.
        c.Parameters.AddWithValue("$v", schemaVersion);
        // All statements in the text run from this one call, in order.
        c.ExecuteNonQuery();
    }
}
