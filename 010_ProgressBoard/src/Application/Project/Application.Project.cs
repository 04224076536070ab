/*
 * Runs a fixed sequence of scenarios against a repository candidate and reports whether it passes.
 * VerifyAsync drives one candidate through creation, readback, replay, conflict, restart
 * durability, tenant and project scoping, injected faults, lost responses and parallel creates.
 * Each scenario builds its aggregates and idempotency keys with the private helpers and checks the
 * answers with Receipt and Snapshot. The first failed check returns a coded failure. Cancellation
 * and unexpected exceptions become their own result types. The file also declares a user receipt
 * record and an invite request record that use the same identity types.
 */
using ProgressBoard.Core.Identity;
using ProgressBoard.Core.Session;
using ProgressBoard.Domain.Common;
using ProgressBoard.Domain.Project;

namespace ProgressBoard.Application.Project;

/// <summary>
/// Receipt describing a common user: tenant, user version, fingerprint, active flag and expiry.
/// </summary>
public sealed record ActiveCommonUserReceipt(
    TenantId TenantId,
    UserId UserId,
    EntityVersion UserVersion,
    string Fingerprint,
    bool IsActive,
    DateTimeOffset ExpiresAtUtc);

/// <summary>
/// Outcomes a candidate reports for a create. VerifyAsync accepts only Committed or Replayed on the
/// happy paths, Conflict for a reused key with a different aggregate, and OutcomeUnknown when the
/// response is lost.
/// </summary>
public enum ProjectBasicInfoRepositoryCandidateOutcome { Committed = 0, Replayed = 1, Conflict = 2, OutcomeUnknown = 3 }
/// <summary>
/// Stage at which the candidate injects a failure during CreateAsync. VerifyAsync runs every value
/// except None and AfterCommitResponse as a must-not-persist fault, and runs AfterCommitResponse
/// separately as a committed-but-unacknowledged write.
/// </summary>
public enum ProjectBasicInfoRepositoryFaultPoint
{
    None = 0, BeforeActiveCommonUserValidation, AfterActiveCommonUserValidation,
    BeforePhysicalWrite, AfterPhysicalWrite, DuringCommit, AfterCommitResponse, BeforeReadback
}
/// <summary>
/// Contract under test. RestartAsync must keep committed data, because reads after a restart are
/// compared with the original commit sequence.
/// </summary>
public interface IProjectBasicInfoRepositoryConformanceCandidate
{
    ValueTask<ProjectBasicInfoRepositoryCreateReceipt> CreateAsync(ProjectBasicInfoRepositoryCreateCommand command, ProjectBasicInfoRepositoryFaultPoint fault, CancellationToken cancellationToken);
    ValueTask<ProjectBasicInfoStoredSnapshot?> GetAsync(TenantId tenantId, ResourceId projectId, ResourceId basicInfoId, CancellationToken cancellationToken);
    ValueTask RestartAsync(CancellationToken cancellationToken);
}
public abstract record ProjectBasicInfoRepositoryConformanceResult;
/// <summary>
/// QualifiedScenarioCount is 15 when every check passes: 7 basic scenarios, 6 fault points, one
/// response-loss scenario and one parallel scenario.
/// </summary>
public sealed record ProjectBasicInfoRepositoryConformanceReady(int QualifiedScenarioCount) : ProjectBasicInfoRepositoryConformanceResult;
public sealed record ProjectBasicInfoRepositoryConformanceUnavailable(string Code) : ProjectBasicInfoRepositoryConformanceResult;
public sealed record ProjectBasicInfoRepositoryConformanceFailed(string Code) : ProjectBasicInfoRepositoryConformanceResult;
public sealed record ProjectBasicInfoRepositoryConformanceCancelled(string Code) : ProjectBasicInfoRepositoryConformanceResult;

public sealed class ProjectBasicInfoRepositoryConformance
{
    /// <summary>
    /// Command name that goes into every idempotency key, together with Tenant and Actor.
    /// </summary>
    private const string Command = "Project.CreateWithBasicInfo";
    private static readonly TenantId Tenant = new(Guid.Parse("a1000000-0000-4000-8000-000000000001"));
    private static readonly UserId Actor = new(Guid.Parse("a2000000-0000-4000-8000-000000000002"));

    public async Task<ProjectBasicInfoRepositoryConformanceResult> VerifyAsync(
        IProjectBasicInfoRepositoryConformanceCandidate candidate,
        CancellationToken ct)
    {
        // Cancellation is checked before the null candidate, so a cancelled token wins even when
        // candidate is null.
        if (ct.IsCancellationRequested) return new ProjectBasicInfoRepositoryConformanceCancelled("PROJECT_REPOSITORY_CONFORMANCE_CANCELLED");
        if (candidate is null) return Fail("CANDIDATE_NULL");
        try
        {
            var scenario = 0;
            var first = Aggregate(1, "Project A");
            // The same key serves the first create, its replay and the conflicting create.
            var key = Key(Tenant, "OP-CREATE");
            var committed = await candidate.CreateAsync(new(key, first), ProjectBasicInfoRepositoryFaultPoint.None, ct);
            if (!Receipt(committed, first, ProjectBasicInfoRepositoryCandidateOutcome.Committed)) return Fail("CREATE");
            scenario++;
            var read1 = await candidate.GetAsync(Tenant, first.ProjectId, first.BasicInfoId, ct);
            if (!Snapshot(read1, first, committed.PhysicalCommitSequence)) return Fail("READBACK");
            scenario++;
            var replay = await candidate.CreateAsync(new(key, first), ProjectBasicInfoRepositoryFaultPoint.None, ct);
            // A replay must return the original commit sequence, not a new write.
            if (!Receipt(replay, first, ProjectBasicInfoRepositoryCandidateOutcome.Replayed) || replay.PhysicalCommitSequence != committed.PhysicalCommitSequence) return Fail("REPLAY");
            scenario++;
            // Same ordinal as first, so the ids match and only the name differs. Under the reused
            // key this must come back as Conflict.
            var different = Aggregate(1, "Different");
            if ((await candidate.CreateAsync(new(key, different), ProjectBasicInfoRepositoryFaultPoint.None, ct)).Outcome != ProjectBasicInfoRepositoryCandidateOutcome.Conflict) return Fail("DIFFERENT_INTENT");
            scenario++;
            var read2 = await candidate.GetAsync(Tenant, first.ProjectId, first.BasicInfoId, ct);
            // read1 is non-null here because Snapshot passed. The candidate must hand out a fresh
            // AclGrants instance on every read, not a shared one.
            if (!Snapshot(read2, first, committed.PhysicalCommitSequence) || ReferenceEquals(read1!.AclGrants, read2!.AclGrants)) return Fail("DEEP_READBACK");
            scenario++;
            await candidate.RestartAsync(ct);
            if (!Snapshot(await candidate.GetAsync(Tenant, first.ProjectId, first.BasicInfoId, ct), first, committed.PhysicalCommitSequence)) return Fail("RESTART");
            scenario++;
            // A random tenant id or a random project id must find nothing, even though the other
            // ids match a stored row.
            if (await candidate.GetAsync(new(Guid.NewGuid()), first.ProjectId, first.BasicInfoId, ct) is not null ||
                await candidate.GetAsync(Tenant, new(Guid.NewGuid()), first.BasicInfoId, ct) is not null) return Fail("SCOPE");
            scenario++;
            // Fault aggregates use ordinals 10 to 15, one for each of the six fault points, so
            // their ids stay apart from ordinals 1, 30 and 40.
            var ordinal = 10;
            foreach (var fault in Enum.GetValues<ProjectBasicInfoRepositoryFaultPoint>().Where(x => x != ProjectBasicInfoRepositoryFaultPoint.None && x != ProjectBasicInfoRepositoryFaultPoint.AfterCommitResponse))
            {
                var aggregate = Aggregate(ordinal++, "Fault");
                // Each fault gets its own key, for example "OP-BeforePhysicalWrite", so no fault
                // can replay an earlier write.
                var outcome = await candidate.CreateAsync(new(Key(Tenant, "OP-" + fault), aggregate), fault, ct);
                if (outcome.Outcome is ProjectBasicInfoRepositoryCandidateOutcome.Committed or ProjectBasicInfoRepositoryCandidateOutcome.Replayed) return Fail("FAULT_OUTCOME");
                await candidate.RestartAsync(ct);
                // After the restart a faulted create must leave no row, including for
                // AfterPhysicalWrite and DuringCommit.
                if (await candidate.GetAsync(Tenant, aggregate.ProjectId, aggregate.BasicInfoId, ct) is not null) return Fail("PARTIAL_" + fault);
                scenario++;
            }
            var lost = Aggregate(30, "Response loss");
            var lostKey = Key(Tenant, "OP-LOSS");
            var unknown = await candidate.CreateAsync(new(lostKey, lost), ProjectBasicInfoRepositoryFaultPoint.AfterCommitResponse, ct);
            if (unknown.Outcome != ProjectBasicInfoRepositoryCandidateOutcome.OutcomeUnknown) return Fail("LOSS_OUTCOME");
            await candidate.RestartAsync(ct);
            // Even when the outcome is OutcomeUnknown, the receipt must carry the sequence of the
            // write that did persist.
            if (!Snapshot(await candidate.GetAsync(Tenant, lost.ProjectId, lost.BasicInfoId, ct), lost, unknown.PhysicalCommitSequence)) return Fail("LOSS_QUERY");
            var recovered = await candidate.CreateAsync(new(lostKey, lost), ProjectBasicInfoRepositoryFaultPoint.None, ct);
            // Retrying the lost command after the restart must replay it with that same sequence.
            if (recovered.Outcome != ProjectBasicInfoRepositoryCandidateOutcome.Replayed || recovered.PhysicalCommitSequence != unknown.PhysicalCommitSequence) return Fail("LOSS_REPLAY");
            scenario++;
            var parallelAggregate = Aggregate(40, "Parallel");
            var parallelCommand = new ProjectBasicInfoRepositoryCreateCommand(Key(Tenant, "OP-PARALLEL"), parallelAggregate);
            // Twelve concurrent creates with one command. AsTask turns each ValueTask into a Task
            // so Task.WhenAll can await them.
            var receipts = await Task.WhenAll(Enumerable.Range(0, 12).Select(_ => candidate.CreateAsync(parallelCommand, ProjectBasicInfoRepositoryFaultPoint.None, ct).AsTask()));
            // Every receipt must be Committed or Replayed, and all must share one commit sequence,
            // so only one physical write happened.
            if (receipts.Any(x => x.Outcome is not (ProjectBasicInfoRepositoryCandidateOutcome.Committed or ProjectBasicInfoRepositoryCandidateOutcome.Replayed)) || receipts.Select(x => x.PhysicalCommitSequence).Distinct().Count() != 1) return Fail("PARALLEL");
            if (!Snapshot(await candidate.GetAsync(Tenant, parallelAggregate.ProjectId, parallelAggregate.BasicInfoId, ct), parallelAggregate, receipts[0].PhysicalCommitSequence)) return Fail("PARALLEL_READ");
            scenario++;
            return new ProjectBasicInfoRepositoryConformanceReady(scenario);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            return new ProjectBasicInfoRepositoryConformanceCancelled("PROJECT_REPOSITORY_CONFORMANCE_CANCELLED");
        }
        catch
        {
            return new ProjectBasicInfoRepositoryConformanceUnavailable("PROJECT_REPOSITORY_CONFORMANCE_UNAVAILABLE");
        }
    }

    private static ProjectBasicInfoCreateKey Key(TenantId tenant, string op) => new(tenant, Actor, Command, new(op));
    /// <summary>
    /// n is zero-padded to 12 digits, so n = 10 gives ids ending "-000000000010". Every other field
    /// is fixed, so equal n means equal ids.
    /// </summary>
    private static ProjectBasicInfoAggregate Aggregate(int n, string name)
        => new(
            Tenant,
            new(Guid.Parse($"10000000-0000-4000-8000-{n:D12}")),
            new(Guid.Parse($"20000000-0000-4000-8000-{n:D12}")),
            Actor,
            name,
            "CUSTOMER",
            new(Guid.Parse("30000000-0000-4000-8000-000000000001")),
            new(1),
            new(2026, 8, 23),
            new(2026, 9, 30),
            new(2026, 8, 23, 0, 0, 0, TimeSpan.Zero));
    /// <summary>
    /// A receipt must echo the aggregate's ids and fingerprint and carry a positive commit
    /// sequence.
    /// </summary>
    private static bool Receipt(ProjectBasicInfoRepositoryCreateReceipt r, ProjectBasicInfoAggregate a, ProjectBasicInfoRepositoryCandidateOutcome o)
        => r.Outcome == o && r.ProjectId == a.ProjectId && r.BasicInfoId == a.BasicInfoId && r.AggregateFingerprint == a.Fingerprint && r.PhysicalCommitSequence > 0;
    /// <summary>
    /// Besides matching every aggregate field, a stored snapshot must have both versions at 1,
    /// exactly two ACL grants for the creator on the basic info (BasicInfo.Read and
    /// BasicInfo.Write, in either order) and no published members.
    /// </summary>
    private static bool Snapshot(ProjectBasicInfoStoredSnapshot? s, ProjectBasicInfoAggregate a, long sequence)
        => s is not null && s.TenantId == a.TenantId && s.ProjectId == a.ProjectId && s.BasicInfoId == a.BasicInfoId && s.CreatorUserId == a.CreatorUserId && s.ProjectName == a.ProjectName && s.CustomerAuthorityId == a.CustomerAuthorityId && s.MasterItemId == a.MasterItemId && s.MasterVersion == a.MasterVersion && s.PlannedStartDate == a.PlannedStartDate && s.PlannedEndDate == a.PlannedEndDate && s.CreatedAtUtc == a.CreatedAtUtc && s.ProjectVersion.Value == 1 && s.BasicInfoVersion.Value == 1 && s.AggregateFingerprint == a.Fingerprint && s.PhysicalCommitSequence == sequence && s.AclGrants.Count == 2 && s.AclGrants.All(x => x.UserId == a.CreatorUserId && x.ResourceId == a.BasicInfoId) && s.AclGrants.Select(x => x.CapabilityCode).Order().SequenceEqual(new[] { "BasicInfo.Read", "BasicInfo.Write" }) && s.PublishedMemberIds.Count == 0;
    /// <summary>
    /// Prefixes the scenario code, so Fail("CREATE") yields "PROJECT_REPOSITORY_CREATE".
    /// </summary>
    private static ProjectBasicInfoRepositoryConformanceFailed Fail(string code)
        => new("PROJECT_REPOSITORY_" + code);
}

/// <summary>
/// Request to invite a user to a project. It bundles the caller's session, the project scope, an
/// operation id, the target user's receipt and the invite expiry.
/// </summary>
public sealed record IssueProjectInviteRequest(
    ActiveSession Session,
    ResourceKey ProjectScope,
    OperationId OperationId,
    ActiveCommonUserReceipt TargetReceipt,
    DateTimeOffset InviteExpiresAtUtc);
