/*
 * Tests the external-order authority store against a SQLite file in a temporary directory created
 * for each test instance. The first test composes a store from a fingerprinted authority receipt,
 * selects a supplier on a newly seeded order, and checks commit, replay and conflict. The second
 * test checks that a user who may only read status is refused a reconcile before any source is
 * touched. The third test builds a store on a fixed server clock and commits a preview whose
 * receipts are valid only at that clock's time. Each store test needs the schema before
 * InsertNewOrder seeds the order row at version 1.
 */
using Microsoft.Data.Sqlite;
using ProgressBoard.Application.ExternalOrder;
using ProgressBoard.Core.Identity;
using ProgressBoard.Core.Session;
using ProgressBoard.Domain.Common;
using ProgressBoard.Domain.ExternalOrder;
using ProgressBoard.Infrastructure.ExternalOrder;

namespace Suite.Tests.P010_ProgressBoard.Application;

public sealed class ExternalOrderAuthorityStoreTests : IDisposable
{
    /// <summary>
    /// Each xUnit test gets a fresh class instance, so each test writes its database files into its
    /// own directory and the files cannot collide.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory("p010-external-order-").FullName;

    public void Dispose()
    {
        // Pooled SQLite connections keep the database file open. The pools are cleared first so
        // that the recursive delete can remove the files.
        SqliteConnection.ClearAllPools();
        Directory.Delete(root, true);
    }

    /// <summary>
    /// Grants every capability, so the composition test exercises only the store's own checks.
    /// </summary>
    sealed class AllowAll : ICapabilityAuthorizer
    {
        public AuthorizationDecision Authorize(ActiveSession session, ResourceKey resource, string capabilityCode) => AuthorizationDecision.Allow;
    }

    /// <summary>
    /// Real UTC time. The receipts in the first test are valid from one minute before now to ten
    /// minutes after, so they fall inside this clock's window.
    /// </summary>
    sealed class Clock : IExternalOrderServerClock { public DateTimeOffset UtcNow => DateTimeOffset.UtcNow; }

    // The order row as task creation leaves it: no supplier, no notification yet.
    static void InsertNewOrder(Func<SqliteConnection> connect, TenantId tenant, ResourceId project, ExternalOrderId order)
    {
        using var c = connect();
        c.Open();
        using var insert = c.CreateCommand();
        // A positional insert with no column list, so it must match the column count and order of
        // the schema the store creates. The row holds tenant, project and order as "D"-format GUID
        // strings, version 1 and the 'NotCreated' state. The table must already exist.
        insert.CommandText = "INSERT INTO external_order_authority VALUES($t,$p,$o,1,NULL,NULL,NULL,NULL,NULL,'','','','',NULL,'NotCreated','','','','','','',$e,'','','')";
        insert.Parameters.AddWithValue("$t", tenant.Value.ToString("D"));
        insert.Parameters.AddWithValue("$p", project.Value.ToString("D"));
        insert.Parameters.AddWithValue("$o", order.Value.ToString("D"));
        insert.Parameters.AddWithValue("$e", Guid.Empty.ToString("D"));
        insert.ExecuteNonQuery();
    }

    [Fact]
    public async Task TheComposedStoreTakesTheFirstSupplierOfANewOrder_AndReplaysTheSameOperation()
    {
        var tenant = new TenantId(Guid.NewGuid());
        var project = new ResourceId(Guid.NewGuid());
        var order = new ExternalOrderId(Guid.NewGuid());
        var actor = new UserId(Guid.NewGuid());
        var now = DateTimeOffset.UtcNow;
        var session = new ActiveSession(tenant, actor, ExternalUserRef.FromCommonUser(7, now), now, SessionState.Active);
        var path = Path.Combine(root, "external-order.db");
        Func<SqliteConnection> connect = () => new SqliteConnection($"Data Source={path}");
        var receipt = new ExternalOrderStoreAuthorityReceipt(tenant, project, "authority-1", "", now.AddMinutes(-1), now.AddMinutes(10));
        // The fingerprint is computed over the receipt while its fingerprint is still empty,
        // together with the same schema tag passed to ComposeAsync, and is then set with a
        // with-expression.
        receipt = receipt with { Fingerprint = ExternalOrderAuthorityStoreComposition.AuthorityFingerprint(receipt, "external-order/1") };
        var composed = await new ExternalOrderAuthorityStoreComposition(new AllowAll(), new Clock())
            .ComposeAsync(session, new ResourceKey(tenant, project, project), new(true, "external-order/1", connect), receipt, default);
        // Any composition result other than Ready fails the test here, before the store is used.
        var store = Assert.IsType<ExternalOrderStoreCompositionReady>(composed).Store;

        // No schema call is made in this test, so this insert depends on the composition having
        // created the table.
        InsertNewOrder(connect, tenant, project, order);

        var supplier = new ExternalSupplierAuthorityReceipt(tenant, project, actor, new ResourceKey(tenant, project, new ResourceId(order.Value)),
            new ExternalSupplierRef("partner", "P1", "B1", "C1", "1"), "一の会社", "a***", "1", true, true, new string('F', 64));
        // The expected version 1 matches the seeded row. The command name, the operation id and
        // the 64-character intent fingerprint form the idempotency key.
        var key = new ExternalOrderStoreKey(tenant, project, order, actor, "ExternalOrder.Supplier.Select", new OperationId("op-1"), new EntityVersion(1), new string('A', 64));
        var command = new ExternalOrderStoreCommand(ExternalOrderStoreCommandKind.SelectSupplier, supplier, null, null, null, null);

        var first = await store.ExecuteAsync(key, command, default);
        Assert.Equal(ExternalOrderStoreOutcome.Committed, first.Outcome);
        Assert.Equal(ExternalNotificationState.Draft, first.Snapshot.NotificationState);
        Assert.Equal(supplier.Supplier, first.Snapshot.Supplier);
        // A committed supplier selection moves the row from version 1 to version 2 and leaves the
        // notification in the Draft state.
        Assert.Equal(2, first.Snapshot.Version.Value);

        // Sending the same key and command again must replay the stored result unchanged, with no
        // second version bump. ReadAsync confirms that the row holds exactly that snapshot.
        var replay = await store.ExecuteAsync(key, command, default);
        Assert.Equal(ExternalOrderStoreOutcome.Replayed, replay.Outcome);
        Assert.Equal(first.Snapshot, replay.Snapshot);
        Assert.Equal(first.Snapshot, await store.ReadAsync(tenant, project, order, default));
        // The same command under a new operation id, still expecting version 1 while the row is at
        // version 2, must come back as Conflict rather than commit.
        Assert.Equal(ExternalOrderStoreOutcome.Conflict, (await store.ExecuteAsync(key with { OperationId = new OperationId("op-2") }, command, default)).Outcome);
    }

    /// <summary>
    /// Allows only "ExternalOrder.Status.Read" and denies every other capability with NoGrant. The
    /// reconcile capability is therefore refused.
    /// </summary>
    sealed class StatusReadOnly : ICapabilityAuthorizer
    {
        public AuthorizationDecision Authorize(ActiveSession session, ResourceKey resource, string capabilityCode)
            => capabilityCode == "ExternalOrder.Status.Read" ? AuthorizationDecision.Allow : AuthorizationDecision.Deny(DenyReason.NoGrant);
    }

    /// <summary>
    /// One fake plays all three reconcile dependencies. Every member counts the call and then
    /// throws, so any access both fails and shows up in Calls.
    /// </summary>
    sealed class ReconcileSources : IExternalOrderGatewayResultAuthorityReader, IExternalOrderProviderStatusAuthority, IExternalOrderProviderReconcileStore
    {
        public int Calls;
        public Task<ExternalOrderGatewayResultAuthority> ReadAsync(TenantId tenantId, ResourceId projectId, Guid outboxId, Guid invocationId, CancellationToken ct) { Calls++; throw new InvalidOperationException(); }
        public Task<ExternalOrderProviderStatusReceipt> ReadAsync(ExternalOrderGatewayResultAuthority authority, OperationId queryOperationId, CancellationToken ct) { Calls++; throw new InvalidOperationException(); }
        public Task<ExternalOrderProviderReconcileStoreReceipt> ApplyAsync(TenantId tenantId, ResourceId projectId, UserId actor, ExternalOrderGatewayResultAuthority authority, ExternalOrderProviderStatusReceipt status, OperationId operationId, string intentFingerprint, DateTimeOffset now, CancellationToken ct) { Calls++; throw new InvalidOperationException(); }
    }

    [Fact]
    public async Task AUserWhoMayOnlyReadStatusCannotReconcileAGatewayResult()
    {
        var tenant = new TenantId(Guid.NewGuid());
        var project = new ResourceId(Guid.NewGuid());
        var now = DateTimeOffset.UtcNow;
        var session = new ActiveSession(tenant, new UserId(Guid.NewGuid()), ExternalUserRef.FromCommonUser(7, now), now, SessionState.Active);
        var sources = new ReconcileSources();
        var service = new ReconcileExternalOrderGatewayStatusService(new StatusReadOnly(), new Clock(), sources, sources, sources);

        var result = await service.ReconcileAsync(new(session, new ResourceKey(tenant, project, project), Guid.NewGuid(), Guid.NewGuid(), new OperationId("op-reconcile")), default);

        // The service must return the blocked result with its denial code, and Calls must stay 0.
        // This proves that authorization is decided before any gateway, status or store read.
        Assert.Equal(new ReconcileExternalOrderGatewayStatusBlocked("EXT_STATUS_DENIED"), result);
        Assert.Equal(0, sources.Calls);
    }

    /// <summary>
    /// Returns the same instant on every read, so validity checks in the store see only the time
    /// the store was given.
    /// </summary>
    sealed class FixedClock(DateTimeOffset at) : IExternalOrderServerClock { public DateTimeOffset UtcNow => at; }

    [Fact]
    public async Task APreviewIsCheckedAgainstTheServerClockTheStoreWasGiven()
    {
        var tenant = new TenantId(Guid.NewGuid());
        var project = new ResourceId(Guid.NewGuid());
        var order = new ExternalOrderId(Guid.NewGuid());
        var actor = new UserId(Guid.NewGuid());
        // The server time is two days ahead of the machine clock. The artifact and protection
        // windows span server minus one minute to server plus ten minutes, so they are valid only
        // against this clock and not against the real current time.
        var server = DateTimeOffset.UtcNow.AddDays(2);
        var path = Path.Combine(root, "external-order-clock.db");
        Func<SqliteConnection> connect = () => new SqliteConnection($"Data Source={path}");
        using (var c = connect())
        {
            c.Open();
            // No composition runs in this test, so the schema is created directly before the order
            // row is seeded.
            SqliteExternalOrderAuthorityStore.EnsureSchema(c, "external-order/1");
        }
        InsertNewOrder(connect, tenant, project, order);
        var store = new SqliteExternalOrderAuthorityStore(connect, "external-order/1", new FixedClock(server));
        var scope = new ResourceKey(tenant, project, new ResourceId(order.Value));
        var supplier = new ExternalSupplierAuthorityReceipt(tenant, project, actor, scope,
            new ExternalSupplierRef("partner", "P1", "B1", "C1", "1"), "一の会社", "a***", "1", true, true, new string('F', 64));
        var select = new ExternalOrderStoreKey(tenant, project, order, actor, "ExternalOrder.Supplier.Select", new OperationId("op-1"), new EntityVersion(1), new string('A', 64));
        // Selecting the supplier first brings the row to version 2. The preview key below expects
        // that version.
        Assert.Equal(ExternalOrderStoreOutcome.Committed, (await store.ExecuteAsync(select, new(ExternalOrderStoreCommandKind.SelectSupplier, supplier, null, null, null, null), default)).Outcome);

        var op = new OperationId("op-2");
        // The success flag is ignored, and delivery is used with a null-forgiving operator. If
        // these inputs are rejected, the manifest gets a null DeliveryDetails.
        ExternalOrderDeliveryDetails.TryCreate("東京都千代田区", "2026/05/01 10:00", out var delivery);
        var manifest = new ExternalOrderPreviewManifestReceipt(tenant, project, order, actor, scope, op, supplier.Supplier, supplier.Fingerprint, "T1", "1",
            new string('B', 64), new string('C', 64), new string('D', 64), "") { DeliveryDetails = delivery! };
        // The hash is taken after DeliveryDetails is set, so the fingerprint covers the delivery
        // details.
        manifest = manifest with { ManifestFingerprint = ExternalOrderPreviewManifestHash.Compute(manifest) };
        var artifact = new ExternalOrderPreviewArtifactReceipt("nws/external-order-preview-artifact/v1", tenant, project, order, actor, scope, op, Guid.NewGuid(),
            manifest.ManifestFingerprint, manifest.BodyHash, manifest.RecipientHash, "AES-256-GCM", "k1", "p1", new string('E', 64), server.AddMinutes(-1), server.AddMinutes(10), true, true, true, true, false, "");
        // ArtifactHash is a non-public static method reached by reflection. If it is renamed or
        // its signature changes, the test fails at run time on the null-forgiven lookup instead of
        // at build time.
        artifact = artifact with { ReceiptFingerprint = (string)typeof(ExternalOrderAuthorityService).GetMethod("ArtifactHash", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.Invoke(null, [artifact])! };
        var protection = new ExternalOrderPreviewProtectionReceipt("brilevio/external-order-preview-protection/v1", tenant, project, "ExternalOrder.PreviewArtifact", "AES-256-GCM", "v1", "k1", "p1",
            server.AddMinutes(-1), server.AddMinutes(10), true, true, true, true, true, true, true, false, "");
        protection = protection with { ReceiptFingerprint = ExternalOrderPreviewProtectionAuthority.Fingerprint(protection) };
        // Reuses the select key but changes the command, uses the new operation id and expects
        // version 2, the version the selection produced.
        var preview = select with { Command = "ExternalOrder.Notification.Preview", OperationId = op, ExpectedVersion = new EntityVersion(2) };

        var result = await store.ExecuteAsync(preview, new(ExternalOrderStoreCommandKind.Preview, supplier, manifest, artifact, protection, null), default);

        Assert.Equal(ExternalOrderStoreOutcome.Committed, result.Outcome);
        // A committed preview moves the notification from Draft to PreviewReady.
        Assert.Equal(ExternalNotificationState.PreviewReady, result.Snapshot.NotificationState);
    }
}
