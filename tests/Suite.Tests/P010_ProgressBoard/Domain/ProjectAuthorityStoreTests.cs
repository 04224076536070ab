/*
 * Checks the SQLite-backed project creation pieces, each over a database file in a fresh temporary
 * folder. Reservation tests show that one key is committed once, replayed with the same ids, and
 * refused on a changed fingerprint or a different actor. The service tests wire authorizer,
 * receipt verifier, reservation store and repository over one connection factory. They check
 * single creation with creator ACL rows, replay and conflict, and that a blank name can be
 * corrected under the same operation. A responsibility-handoff test checks that authorization
 * refuses the target before the repository is reached.
 */
using Microsoft.Data.Sqlite;
using ProgressBoard.Application.Project;
using ProgressBoard.Core.Identity;
using ProgressBoard.Core.Session;
using ProgressBoard.Domain.Common;
using ProgressBoard.Infrastructure.Project;

namespace Suite.Tests.P010_ProgressBoard.Domain;

public sealed class ProjectAuthorityStoreTests : IDisposable
{
    /// <summary>
    /// A new folder per test instance, removed in Dispose.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory("p010-authority-").FullName;

    public void Dispose()
    {
        // Pooled SQLite connections can keep the database file open, so the pools are cleared
        // before the folder is deleted.
        SqliteConnection.ClearAllPools();
        Directory.Delete(root, true);
    }

    [Fact]
    public async Task ReservationIsIssuedOnceAndReplayedOrRefusedAfterwards()
    {
        var path = Path.Combine(root, "authority.db");
        // The factory returns a new, unopened connection each time, all pointing at the same file.
        var store = new SqliteProjectBasicInfoReservationStore(() => new SqliteConnection($"Data Source={path}"));
        var tenant = new TenantId(Guid.NewGuid());
        var actor = new UserId(Guid.NewGuid());
        // Key made of tenant, actor, command name, operation id and intent fingerprint.
        var key = new ProjectBasicInfoReservationKey(tenant, actor, "project.create", new OperationId("op-1"), new string('A', 64));

        var first = await store.ReserveAsync(key, CancellationToken.None);
        var again = await store.ReserveAsync(key, CancellationToken.None);
        // Same operation with a different fingerprint is a conflict, yet the receipt still names
        // the project id reserved first.
        var other = await store.ReserveAsync(key with { IntentFingerprint = new string('B', 64) }, CancellationToken.None);

        Assert.Equal(ProjectBasicInfoReservationOutcome.Committed, first.Outcome);
        Assert.Equal(ProjectBasicInfoReservationOutcome.Replayed, again.Outcome);
        Assert.Equal(first.ProjectId, again.ProjectId);
        Assert.Equal(first.BasicInfoId, again.BasicInfoId);
        Assert.Equal(ProjectBasicInfoReservationOutcome.Conflict, other.Outcome);
        Assert.Equal(first.ProjectId, other.ProjectId);
    }

    [Fact]
    public async Task AnotherActorReusingTheOperationWithTheSameIntentIsRefused()
    {
        var path = Path.Combine(root, "authority.db");
        var store = new SqliteProjectBasicInfoReservationStore(() => new SqliteConnection($"Data Source={path}"));
        var key = new ProjectBasicInfoReservationKey(new TenantId(Guid.NewGuid()), new UserId(Guid.NewGuid()), "project.create", new OperationId("op-1"), new string('A', 64));

        await store.ReserveAsync(key, CancellationToken.None);
        // Same operation and intent from a different actor is refused, so the actor is part of
        // what must match.
        var otherActor = await store.ReserveAsync(key with { ActorUserId = new UserId(Guid.NewGuid()) }, CancellationToken.None);

        Assert.Equal(ProjectBasicInfoReservationOutcome.Conflict, otherActor.Outcome);
    }

    /// <summary>
    /// Allows only the Project.Create capability and denies everything else with NoGrant, which is
    /// what blocks the handoff resolution below.
    /// </summary>
    sealed class AllowCreate : ICapabilityAuthorizer
    {
        public AuthorizationDecision Authorize(ActiveSession session, ResourceKey resource, string capabilityCode)
            => capabilityCode == "Project.Create" ? AuthorizationDecision.Allow : AuthorizationDecision.Deny(DenyReason.NoGrant);
    }

    [Fact]
    public async Task ProjectIsCreatedWithItsCreatorGrantsOnceAndTheSameReservationIsReplayedOrRefused()
    {
        var path = Path.Combine(root, "authority.db");
        Func<SqliteConnection> open = () => new SqliteConnection($"Data Source={path}");
        var tenant = new TenantId(Guid.NewGuid());
        var actor = new UserId(Guid.NewGuid());
        var scope = new ResourceId(Guid.NewGuid());
        var session = new ActiveSession(tenant, actor, ExternalUserRef.FromCommonUser(7, DateTimeOffset.UtcNow), DateTimeOffset.UtcNow, SessionState.Active);
        // Wired as ProjectCreationRuntimeComposition wires it, over one SQLite store.
        var selections = new SqliteProjectCreationAuthorityStore(open);
        var repository = new SqliteProjectBasicInfoRepository(open);
        // All four collaborators share the one factory, so the reservation, verification and
        // repository writes land in the same database.
        var service = new CreateProjectBasicInfoService(new AllowCreate(), new SqliteProjectCreationReceiptVerifier(open), new SqliteProjectBasicInfoReservationStore(open), repository);
        var request = new CreateProjectBasicInfoRequest(session, new ResourceKey(tenant, scope, scope), new OperationId("GUI-PROJECT-1"), "新築工事",
            new DateOnly(2026, 1, 5), new DateOnly(2026, 3, 31),
            selections.SynchronizeMaster(tenant, "工事", "kind:工事"), selections.SynchronizeCustomer(tenant, "C-001", "customer:C-001", true));

        var first = Assert.IsType<CreateProjectBasicInfoReady>(await service.ExecuteAsync(request, CancellationToken.None));
        var again = await service.ExecuteAsync(request, CancellationToken.None);
        var changed = await service.ExecuteAsync(request with { ProjectName = "別の工事" }, CancellationToken.None);

        // The replay returns a result equal to the first, including the project and basic-info
        // ids.
        Assert.Equal(first, again);
        Assert.IsType<CreateProjectBasicInfoConflict>(changed);
        var stored = await repository.GetAsync(tenant, first.ProjectId, first.BasicInfoId, CancellationToken.None);
        // The stored row keeps the first name and the creator, with commit sequence 1 although the
        // service ran three times.
        Assert.Equal(("新築工事", actor, 1L), (stored!.ProjectName, stored.CreatorUserId, stored.PhysicalCommitSequence));
        using var c = open();
        c.Open();
        using var q = c.CreateCommand();
        // Counts ACL rows for the creator on the new project; two rows are expected, and the
        // replay adds none.
        q.CommandText = "SELECT COUNT(*) FROM project_acl WHERE tenant_id=$t AND project_id=$p AND user_id=$u";
        q.Parameters.AddWithValue("$t", tenant.Value.ToString("D"));
        q.Parameters.AddWithValue("$p", first.ProjectId.Value.ToString("D"));
        q.Parameters.AddWithValue("$u", actor.Value.ToString("D"));
        Assert.Equal(2L, q.ExecuteScalar());
    }

    /// <summary>
    /// Accepts every membership receipt, so any denial must come from the authorizer.
    /// </summary>
    sealed class AnyMember : IActiveProjectMemberReceiptVerifier
    {
        public bool Verify(ActiveProjectMemberReceipt receipt, TenantId tenant, ResourceId project, DateTimeOffset now) => true;
    }

    /// <summary>
    /// Counts resolve calls and throws on any use, so a call reaching the repository would fail the
    /// test.
    /// </summary>
    sealed class Handoffs : IProjectResponsibilityAtomicRepository
    {
        public int Calls;
        public Task<ResponsibilityProposalReceipt> ProposeAsync(ResponsibilityHandoffCommandKey key, ResourceKey scope, ActiveProjectMemberReceipt target, DateTimeOffset expiresAtUtc, string reasonCode, DateTimeOffset now, CancellationToken ct) => throw new InvalidOperationException();
        public Task<ResponsibilityResolutionReceipt> ResolveAsync(ResponsibilityHandoffCommandKey key, ResourceKey scope, ResourceId handoffId, EntityVersion version, ProgressBoard.Domain.Project.ProjectResponsibilityDecision decision, string reasonCode, ActiveProjectMemberReceipt targetMembership, DateTimeOffset now, CancellationToken ct)
        { Calls++; throw new InvalidOperationException(); }
    }

    [Fact]
    public async Task AHandoffTargetWithoutTheHandoffGrantCannotResolveIt()
    {
        var tenant = new TenantId(Guid.NewGuid());
        var target = new UserId(Guid.NewGuid());
        var project = new ResourceId(Guid.NewGuid());
        var now = DateTimeOffset.UtcNow;
        var session = new ActiveSession(tenant, target, ExternalUserRef.FromCommonUser(7, now), now, SessionState.Active);
        var member = new ActiveProjectMemberReceipt(tenant, project, new ResourceId(Guid.NewGuid()), target, new EntityVersion(1), new string('A', 64), true, now.AddHours(1));
        var repository = new Handoffs();
        var service = new ProjectResponsibilityHandoffService(new AllowCreate(), new AnyMember(), repository);

        var result = await service.ResolveAsync(new ResolveResponsibilityHandoffRequest(session, new ResourceKey(tenant, project, project), new OperationId("op-resolve"),
            new ResourceId(Guid.NewGuid()), new EntityVersion(1), ProgressBoard.Domain.Project.ProjectResponsibilityDecision.Accept, "TARGET_ACCEPTED", member), CancellationToken.None);

        Assert.IsType<ResponsibilityHandoffDenied>(result);
        // No repository call was made, so the denial happened before any store access.
        Assert.Equal(0, repository.Calls);
    }

    [Fact]
    public async Task AProjectRefusedForItsNameIsCreatedOnceCorrectedUnderTheSameOperation()
    {
        var path = Path.Combine(root, "authority.db");
        Func<SqliteConnection> open = () => new SqliteConnection($"Data Source={path}");
        var tenant = new TenantId(Guid.NewGuid());
        var scope = new ResourceId(Guid.NewGuid());
        var session = new ActiveSession(tenant, new UserId(Guid.NewGuid()), ExternalUserRef.FromCommonUser(7, DateTimeOffset.UtcNow), DateTimeOffset.UtcNow, SessionState.Active);
        var selections = new SqliteProjectCreationAuthorityStore(open);
        var service = new CreateProjectBasicInfoService(new AllowCreate(), new SqliteProjectCreationReceiptVerifier(open), new SqliteProjectBasicInfoReservationStore(open), new SqliteProjectBasicInfoRepository(open));
        // The project name is whitespace only, which the service rejects as invalid.
        var blank = new CreateProjectBasicInfoRequest(session, new ResourceKey(tenant, scope, scope), new OperationId("GUI-PROJECT-1"), "  ",
            new DateOnly(2026, 1, 5), new DateOnly(2026, 3, 31),
            selections.SynchronizeMaster(tenant, "工事", "kind:工事"), selections.SynchronizeCustomer(tenant, "C-001", "customer:C-001", true));

        // The window keeps the operation id and asks the user to correct the input and try again.
        Assert.IsType<CreateProjectBasicInfoInvalid>(await service.ExecuteAsync(blank, CancellationToken.None));
        // Reusing the same operation id with a corrected name succeeds, so the invalid attempt
        // reserved nothing under that operation.
        Assert.IsType<CreateProjectBasicInfoReady>(await service.ExecuteAsync(blank with { ProjectName = "新築工事" }, CancellationToken.None));
    }
}
