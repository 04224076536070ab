/*
 * Tests creating hierarchy items in two ways. The first test works against a JSON board file
 * through BoardCommit and adds an L from the cover while another writer has added an L since the
 * board was read. The second test works against an in-memory World and checks lost replies for
 * major creation, middle creation and responsibility accept. World serves every dependency of the
 * three services, keeps each write by command plus operation id, and throws after storing the
 * first write for each key. Each retry test therefore calls ExecuteAsync twice with the same
 * request and expects OutcomeUnknown first and a replayed Ready second.
 */
using ProgressBoard;
using ProgressBoard.Application.Hierarchy;
using ProgressBoard.Core.Identity;
using ProgressBoard.Core.Session;
using ProgressBoard.Domain.Common;
using ProgressBoard.Domain.Hierarchy;

namespace Suite.Tests.P010_ProgressBoard.Application;

public class HierarchyTaskCreationTests
{
    [Fact]
    public async Task AnLAddedFromTheCoverIsSavedBesideOthersChanges_AndAnMIsThenAddedUnderIt()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("p010-major").FullName, "data.json");
        var steps = new ProgressStepSettings();
        var project = new ProjectData { ProjectId = Guid.NewGuid(), Name = "倉庫改修" };
        // TryAddMajor changes the project in memory, and the board is then saved with this one
        // major.
        Assert.True(ProjectHierarchyCompatibility.TryAddMajor(project, steps, "基礎工事", out var error), error);
        new ProgressDataService().Save(path, new BoardData { Projects = [project] });
        // This copy is the board as it stood before the concurrent add below. The cover works from
        // this copy.
        var original = new ProgressDataService().Load(path).Projects.Single();
        // Another PC adds an L after this board was read.
        Assert.True((await BoardCommit.ApplyAsync(path, project.ProjectId, latest =>
            (ProjectHierarchyCompatibility.TryAddMajor(latest, steps, "外構", out var why), why))).Ok);

        // The cover's AddMajorAsync: the creation service's copy is saved through BoardCommit.
        var created = await new HierarchyNavigationMutationAdapter(() => true).CreateMajorAsync(original, steps, "内装",
            async edited => (await BoardCommit.ApplyAsync(path, original.ProjectId,
                latest => HierarchyTaskMutationUseCase.AddMajor(latest, original, edited, steps))).Ok,
            CancellationToken.None, added => added.ProblemSummary = "床と壁");

        // Changed must be true. The adapter's message is shown if it is not.
        Assert.True(created.Changed, created.Message);
        // The board is reloaded from disk so the assertions see what BoardCommit saved, not the
        // in-memory copies.
        var majors = ProjectHierarchyCompatibility.Read(new ProgressDataService().Load(path).Projects.Single(), steps).Majors;
        // Ordered by DisplayOrder, the cover's "内装" follows both the original and the concurrently
        // added L. The other writer's change therefore survived the commit.
        Assert.Equal(["基礎工事", "外構", "内装"], majors.OrderBy(x => x.DisplayOrder).Select(x => x.Name));
        // The id the adapter returned must be the stored major's id. The ProblemSummary set in the
        // callback must have been saved with it.
        Assert.Equal((created.EntityId, "床と壁"), (majors.Single(x => x.Name == "内装").MajorId, majors.Single(x => x.Name == "内装").ProblemSummary));
        // A middle is added under the new major through a fresh BoardCommit. This checks that the
        // saved major can be used as a parent.
        var middle = await BoardCommit.ApplyAsync(path, project.ProjectId, latest => HierarchyTaskMutationUseCase.AddMiddle(
            latest, created.EntityId!.Value, new HierarchyTaskDraft("床張り", "", "", 0, [], ""), steps, null));
        Assert.True(middle.Ok, middle.Message);
    }

    // The first create is stored but its reply is lost; the retry with the same operation id reads
    // the versions that create advanced and must get the same L or M back, not a refusal.
    [Fact]
    public async Task ARetriedCreateWhoseFirstReplyWasLostReplaysTheStoredLAndM()
    {
        var w = new World();
        // World fills all five constructor dependencies. The fixed clock keeps every receipt
        // expiry, one hour after W.Now, valid.
        var major = new CreateMajorService(w, w, w, w, w, clock: () => W.Now);
        // The trailing 4 and 7 equal World's project version and hierarchy count version before
        // any write.
        var mq = new CreateMajorRequest(W.Session, W.Scope, new("op-major"), "基礎工事", new(W.Tenant, new(Guid.NewGuid()), new(1), W.Fp('M'), true, true, "pm.blue", "1", W.Now.AddHours(1)), new(4), new(7));
        // The first call stores the major, but Keep then throws IOException, so the service cannot
        // know the outcome.
        Assert.IsType<CreateMajorOutcomeUnknown>(await major.ExecuteAsync(mq, CancellationToken.None));
        // The retry runs against the advanced authority, at project version 5 with 4 active
        // majors. It must return the stored receipt. Its display order is 4, the original active
        // count of 3 plus one.
        var replayedMajor = Assert.IsType<CreateMajorReady>(await major.ExecuteAsync(mq, CancellationToken.None));
        Assert.Equal((w.MajorId, 4), (replayedMajor.MajorId, replayedMajor.DisplayOrder));
        // The same operation id carrying a different name must be refused as Conflict, not
        // replayed.
        Assert.IsType<CreateMajorConflict>(await major.ExecuteAsync(mq with { Name = "外構" }, CancellationToken.None));

        var middle = new CreateMiddleService(w, w, w, w, w, clock: () => W.Now);
        // The trailing 2 and 5 equal the parent's major version and middle count version. The
        // parent starts with 2 active middles.
        var dq = new CreateMiddleRequest(W.Session, W.Scope, new("op-middle"), "床張り", w.MajorId, new(W.Tenant, new(Guid.NewGuid()), new(1), W.Fp('D'), true, true, "pm.green", "1", W.Now.AddHours(1)), new(2), new(5));
        Assert.IsType<CreateMiddleOutcomeUnknown>(await middle.ExecuteAsync(dq, CancellationToken.None));
        var replayedMiddle = Assert.IsType<CreateMiddleReady>(await middle.ExecuteAsync(dq, CancellationToken.None));
        // The replayed middle keeps display order 3, which is the 2 active middles at the first
        // attempt plus one.
        Assert.Equal((w.MiddleId, 3), (replayedMiddle.MiddleId, replayedMiddle.DisplayOrder));
    }

    // The accept is stored but its reply is lost; the retry finds the middle item already holding
    // that accepted responsible and must report the accept, not refuse it.
    [Fact]
    public async Task ARetriedAcceptWhoseFirstReplyWasLostReplaysTheStoredAccept()
    {
        var w = new World();
        var service = new MiddleResponsibilityAssignmentService(w, w, w, w, w, () => W.Now);
        // A Proposed assignment at version 3, targeting W.User, with the fixed clock inside its
        // validity window.
        var assignment = new MiddleAssignmentReceipt(W.Tenant, W.Project, w.MajorId, w.MiddleId, new(Guid.NewGuid()), W.User, new(Guid.NewGuid()), MiddleResponsibilityAssignmentState.Proposed, new(3), W.Now.AddHours(-1), W.Now.AddDays(1), new("op-propose"), "R1", W.Fp('P'), W.Now.AddHours(1));
        var q = new MiddleResponsibilityAssignmentRequest(W.Session, W.Scope, new("op-accept"), MiddleAssignmentCommand.Accept, w.MiddleId, "R1", null, new(W.Tenant, W.Project, W.User, new(1), W.Fp('U'), true, W.Now.AddHours(1)), assignment, new(3));
        // The first accept is stored and marks the item as holding an accepted responsible before
        // its reply is lost.
        Assert.IsType<MiddleAssignmentOutcomeUnknown>(await service.ExecuteAsync(q, CancellationToken.None));
        var replayed = Assert.IsType<MiddleAssignmentReady>(await service.ExecuteAsync(q, CancellationToken.None));
        // The replay reports the stored accept. The version is 4, the receipt's version 3 plus
        // one, as built in World.ExecuteAsync.
        Assert.Equal((assignment.AssignmentId, MiddleResponsibilityAssignmentState.Accepted, 4L), (replayed.AssignmentId, replayed.State, replayed.Version.Value));
    }

    /// <summary>
    /// Fixed values shared by World and the tests. Now is a constant so that every expiry check
    /// gives the same answer on each run.
    /// </summary>
    private static class W
    {
        public static readonly DateTimeOffset Now = new(2025, 4, 1, 9, 0, 0, TimeSpan.Zero);
        public static readonly TenantId Tenant = new(Guid.NewGuid()); public static readonly UserId User = new(Guid.NewGuid()); public static readonly ResourceId Project = new(Guid.NewGuid());
        public static readonly ActiveSession Session = new(Tenant, User, ExternalUserRef.FromCommonUser(1, Now), Now, SessionState.Active);
        public static readonly ResourceKey Scope = new(Tenant, Project, Project);
        /// <summary>
        /// Builds a 64-character fingerprint from one repeated character. Different characters keep
        /// the test's fingerprints apart.
        /// </summary>
        public static string Fp(char c) => new(c, 64);
    }

    // One in-memory store: every write is kept by operation id and replayed on a repeat, the first
    // write of each kind loses its reply after it is stored, and each write advances the parent's
    // versions and fingerprint the way a real commit does.
    private sealed class World : ICapabilityAuthorizer, IMajorProjectAuthoritySource, IMajorCreationAuthorityVerifier, IMajorIdReservationStore, IMajorAtomicRepository,
        IMiddleParentAuthoritySource, IMiddleCreationAuthorityVerifier, IMiddleIdReservationStore, IMiddleAtomicRepository,
        IMiddleAssignmentAuthoritySource, IMiddleAssignmentVerifier, IMiddleAssignmentReservationStore, IMiddleAssignmentAtomicRepository
    {
        /// <summary>
        /// Every reservation returns these ids, so the tests can compare the replayed ids with
        /// them.
        /// </summary>
        public readonly ResourceId MajorId = new(Guid.NewGuid()), MiddleId = new(Guid.NewGuid());
        /// <summary>
        /// The project authority before any write: version 4, 3 active majors and hierarchy count
        /// version 7.
        /// </summary>
        private MajorProjectAuthorityReceipt project = new(W.Tenant, W.Project, new(4), 3, new(7), W.Fp('A'), true, true, W.Now.AddHours(1));
        private MiddleParentAuthorityReceipt parent;
        private MiddleAssignmentAuthorityReceipt item;
        /// <summary>
        /// Receipts keyed by the command string concatenated with the operation id. A repeat of
        /// either create finds its first receipt here.
        /// </summary>
        private readonly Dictionary<string, object> stored = [];
        /// <summary>
        /// Keys whose reply has already been dropped once. Only the first write under each key
        /// throws.
        /// </summary>
        private readonly HashSet<string> lost = [];
        /// <summary>
        /// These receipts are set in the constructor because they use the instance fields MajorId
        /// and MiddleId, which field initializers cannot reference.
        /// </summary>
        public World() { parent = new(W.Tenant, W.Project, MajorId, new(2), 2, new(5), W.Fp('B'), true, true, true, W.Now.AddHours(1)); item = new(W.Tenant, W.Project, MajorId, MiddleId, new(1), W.Fp('C'), true, true, false, W.Now.AddHours(1)); }
        public AuthorizationDecision Authorize(ActiveSession s, ResourceKey k, string c) => AuthorizationDecision.Allow;
        public Task<MajorProjectAuthorityReceipt> ReadAsync(TenantId t, ResourceId p, CancellationToken ct) => Task.FromResult(project);
        public Task<MiddleParentAuthorityReceipt> ReadAsync(TenantId t, ResourceId p, ResourceId m, CancellationToken ct) => Task.FromResult(parent);
        /// <summary>
        /// Implemented explicitly because it has the same parameters as the parent-authority
        /// ReadAsync and differs only in its return type.
        /// </summary>
        Task<MiddleAssignmentAuthorityReceipt> IMiddleAssignmentAuthoritySource.ReadAsync(TenantId t, ResourceId p, ResourceId m, CancellationToken ct) => Task.FromResult(item);
        /// <summary>
        /// Every verifier accepts its receipt, so the tests depend only on how the services use the
        /// stored receipts.
        /// </summary>
        public bool Verify(MajorProjectAuthorityReceipt r, TenantId t, ResourceId p, DateTimeOffset n) => true;
        public bool Verify(PublishedMajorMasterReceipt r, TenantId t, DateTimeOffset n) => true;
        public bool Verify(MiddleParentAuthorityReceipt r, TenantId t, ResourceId p, ResourceId m, DateTimeOffset n) => true;
        public bool Verify(PublishedMiddleMasterReceipt r, TenantId t, DateTimeOffset n) => true;
        public bool Verify(MiddleAssignmentAuthorityReceipt r, TenantId t, ResourceId p, ResourceId m, DateTimeOffset n) => true;
        public bool Verify(MiddleAssignmentMemberReceipt r, TenantId t, ResourceId p, UserId u, DateTimeOffset n) => true;
        public bool Verify(MiddleAssignmentReceipt r, TenantId t, ResourceId p, ResourceId m, DateTimeOffset n) => true;
        /// <summary>
        /// Reservations always commit and hand back World's fixed ids, whatever the key.
        /// </summary>
        public Task<MajorIdReservation> ReserveAsync(MajorIdReservationKey k, CancellationToken ct) => Task.FromResult(new MajorIdReservation(MajorIdReservationOutcome.Committed, MajorId, W.Now, k.IntentFingerprint));
        public Task<MiddleIdReservation> ReserveAsync(MiddleIdReservationKey k, CancellationToken ct) => Task.FromResult(new MiddleIdReservation(MiddleIdReservationOutcome.Committed, MiddleId, W.Now, k.IntentFingerprint));
        /// <summary>
        /// Throws if the assignment service ever asks for a reservation.
        /// </summary>
        public Task<MiddleAssignmentReservation> ReserveAsync(MiddleAssignmentReservationKey k, CancellationToken ct) => throw new NotSupportedException();
        public Task<CreateMajorStoreReceipt> CreateAsync(MajorIdReservationKey k, MajorAggregate m, MajorProjectAuthorityReceipt a, CancellationToken ct)
        {
            // A repeat returns the first receipt relabelled as Replayed. No intent is compared
            // here.
            if (stored.TryGetValue(k.Command + k.OperationId, out var old)) return Task.FromResult((CreateMajorStoreReceipt)old with { Outcome = CreateMajorStoreOutcome.Replayed });
            // With the starting project, this yields version 4 to 5, active majors 3 to 4, count
            // version 7 to 8, and display order 4.
            var r = new CreateMajorStoreReceipt(CreateMajorStoreOutcome.Committed, m.TenantId, m.ProjectId, m.MajorId, a.ProjectVersion, new(a.ProjectVersion.Value + 1), a.ActiveMajorCount, a.ActiveMajorCount + 1, a.HierarchyCountVersion, new(a.HierarchyCountVersion.Value + 1), a.ActiveMajorCount + 1, new(1), k.OperationId, k.IntentFingerprint, 1, 1, 0, 0, 0);
            // The authority is advanced as a real commit would advance it. The retry then reads
            // versions that no longer match the request, which is the case the tests exercise.
            project = project with { ProjectVersion = r.NewProjectVersion, ActiveMajorCount = r.NewActiveMajorCount, HierarchyCountVersion = r.NewHierarchyCountVersion, Fingerprint = W.Fp('a') };
            return Keep(k.Command + k.OperationId, r);
        }
        public Task<CreateMiddleStoreReceipt> CreateAsync(MiddleIdReservationKey k, MiddleAggregate m, MiddleParentAuthorityReceipt a, CancellationToken ct)
        {
            if (stored.TryGetValue(k.Command + k.OperationId, out var old)) return Task.FromResult((CreateMiddleStoreReceipt)old with { Outcome = CreateMiddleStoreOutcome.Replayed });
            var r = new CreateMiddleStoreReceipt(CreateMiddleStoreOutcome.Committed, m.TenantId, m.ProjectId, m.MajorId, m.MiddleId, a.MajorVersion, new(a.MajorVersion.Value + 1), a.ActiveMiddleCount, a.ActiveMiddleCount + 1, a.MiddleCountVersion, new(a.MiddleCountVersion.Value + 1), a.ActiveMiddleCount + 1, new(1), k.OperationId, k.IntentFingerprint, 1, 1, 1, 0, 0, 0, 0);
            parent = parent with { MajorVersion = r.NewMajorVersion, ActiveMiddleCount = r.NewCount, MiddleCountVersion = r.NewCountVersion, Fingerprint = W.Fp('b') };
            return Keep(k.Command + k.OperationId, r);
        }
        public Task<MiddleAssignmentStoreReceipt> ExecuteAsync(MiddleAssignmentReservationKey k, MiddleResponsibilityAssignmentRequest q, MiddleResponsibilityAssignment p, DateTimeOffset now, CancellationToken ct)
        {
            // A repeat is Replayed only when the intent matches the stored one. Otherwise the
            // stored receipt comes back as Conflict.
            if (stored.TryGetValue(k.Command + k.Operation, out var old)) return Task.FromResult(((MiddleAssignmentStoreReceipt)old).Intent == k.Intent ? (MiddleAssignmentStoreReceipt)old with { Outcome = MiddleAssignmentStoreOutcome.Replayed } : (MiddleAssignmentStoreReceipt)old with { Outcome = MiddleAssignmentStoreOutcome.Conflict });
            var a = q.AssignmentReceipt!;
            // Always records a move from Proposed to Accepted, with the version one above the
            // assignment receipt's version.
            var r = new MiddleAssignmentStoreReceipt(MiddleAssignmentStoreOutcome.Committed, q.Command, a.TenantId, a.ProjectId, a.MiddleId, a.AssignmentId, a.TargetUserId, MiddleAssignmentPriorState.Proposed, MiddleResponsibilityAssignmentState.Accepted, a.Version, new(a.Version.Value + 1), k.Operation, k.Intent, 1, 1, 1, 0, 0, 0, 0, 0);
            // The item now reports an accepted responsible, so the retry sees the accept already
            // in place.
            item = item with { HasAcceptedResponsible = true, Fingerprint = W.Fp('c') };
            return Keep(k.Command + k.Operation, r);
        }
        /// <summary>
        /// Returns null when nothing is stored under the key or the stored receipt is of another
        /// type.
        /// </summary>
        public Task<CreateMajorStoreReceipt?> FindAsync(MajorIdReservationKey k, CancellationToken ct) => Task.FromResult(stored.GetValueOrDefault(k.Command + k.OperationId) as CreateMajorStoreReceipt);
        public Task<CreateMiddleStoreReceipt?> FindAsync(MiddleIdReservationKey k, CancellationToken ct) => Task.FromResult(stored.GetValueOrDefault(k.Command + k.OperationId) as CreateMiddleStoreReceipt);
        public Task<MiddleAssignmentStoreReceipt?> FindAsync(MiddleAssignmentReservationKey k, CancellationToken ct) => Task.FromResult(stored.GetValueOrDefault(k.Command + k.Operation) as MiddleAssignmentStoreReceipt);
        /// <summary>
        /// The receipt is stored before the throw, so the write persists even though its reply is
        /// lost. lost.Add is true only the first time a key is seen, so each key loses exactly one
        /// reply and later calls return normally.
        /// </summary>
        private Task<T> Keep<T>(string key, T receipt) where T : notnull { stored[key] = receipt; return lost.Add(key) ? throw new IOException("reply lost") : Task.FromResult(receipt); }
    }
}
