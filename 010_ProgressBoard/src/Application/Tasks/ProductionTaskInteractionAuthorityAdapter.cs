/*
 * Decides whether the actor of the current session may interact with a given task right now, and
 * issues a receipt if so. ReadAsync first checks the in-process session and its binding without
 * any I/O. It then asks the reader for a current-authority record and re-checks that record
 * against the request and the clock. From the record it builds a receipt carrying a SHA-256
 * fingerprint of all checked facts. Verify later re-checks a receipt's scope and expiry without
 * calling the reader. It checks only the fingerprint's shape and does not recompute it.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using ProgressBoard.Core.Identity;
using ProgressBoard.Core.Session;

namespace ProgressBoard.Application.Tasks;

// Named input for the centrally verifiable current-authority aggregate.
// Keep as one record/query so integration cannot weaken the fact checked.
public sealed record TaskInteractionCurrentAuthorityQuery(
    string Handle, int CommonUserId, string Generation, string AppId,
    TenantId TenantId, ResourceId ProjectId, ResourceId TaskId, UserId ActorUserId);
// Snapshot of user/profile, role, membership, task and session facts.
// Adapter checks identity and computes the fingerprint from this data.
public sealed record TaskInteractionCurrentAuthorityRecord(
    TenantId TenantId, ResourceId ProjectId, ResourceId TaskId,
    int CommonUserId, UserId ActorUserId, bool UserActive, string CurrentRole,
    bool SessionAllowed, string Generation, DateTimeOffset SessionExpiresAtUtc,
    UserId RequesterUserId, UserId AssigneeUserId, Domain.Common.EntityVersion InteractionVersion,
    TaskInteractionState State, bool IsActiveProjectMember = true,
    bool IsTaskAssignmentCurrent = true, bool IsAppAllowed = true);
// Production reader returns null for no/partial observation; verifier checks
// the receipt's scope, expiry and fingerprint shape.
public sealed class ProductionTaskInteractionAuthorityAdapter(
    ActiveSession session, TaskInteractionSessionBinding binding,
    ITaskInteractionCurrentAuthorityReader reader, Func<DateTimeOffset>? clock = null)
    : ITaskInteractionAuthoritySource, ITaskInteractionAuthorityVerifier
{
    private readonly ActiveSession session = session;
    private readonly TaskInteractionSessionBinding binding = binding;
    private readonly ITaskInteractionCurrentAuthorityReader reader = reader;
    /// <summary>
    /// A null clock falls back to the system UTC time, so tests can pin "now" by passing their own
    /// function.
    /// </summary>
    private readonly Func<DateTimeOffset> clock = clock ?? (() => DateTimeOffset.UtcNow);
    public async Task<TaskInteractionAuthorityReceipt?> ReadAsync(
        TenantId tenant, ResourceId project, ResourceId task, UserId actor, CancellationToken ct)
    {
        // This gate returns null before any read. For example, an external id of "0" parses but
        // fails common <= 0. An id of "-5" never parses, because NumberStyles.None rejects signs.
        if (!TryCommonUser(session.ExternalUser, out var common) || common <= 0 ||
            common != binding.CommonUserId || !session.IsUsable || session.User != actor ||
            tenant != session.Tenant || string.IsNullOrWhiteSpace(binding.Handle) ||
            string.IsNullOrWhiteSpace(binding.Generation) || binding.AppId != "brilevio.progressboard")
            return null;
        var query = new TaskInteractionCurrentAuthorityQuery(
            binding.Handle, common, binding.Generation, binding.AppId,
            tenant, project, task, actor);
        var x = await reader.ReadAsync(query, ct);
        // Now is sampled after the awaited read, so expiry is judged against the time the record
        // actually arrived.
        var now = clock();
        // Every field of the record is compared again with the request, because the reader's
        // answer is not taken as matching the query. A session expiring exactly at now is
        // rejected.
        if (x is null || x.CommonUserId <= 0 || x.CommonUserId != common ||
            x.TenantId != tenant || x.ProjectId != project || x.TaskId != task ||
            x.ActorUserId != actor || !x.UserActive || !x.SessionAllowed || !x.IsAppAllowed ||
            !x.IsActiveProjectMember || !x.IsTaskAssignmentCurrent || x.Generation != binding.Generation ||
            x.SessionExpiresAtUtc <= now || x.RequesterUserId.IsNone || x.AssigneeUserId.IsNone ||
            string.IsNullOrWhiteSpace(x.CurrentRole)) return null;
        var fingerprint = Fingerprint(x);
        // IsActiveProjectMember is passed as a literal true because the check above already
        // required it. The receipt's expiry is the session expiry.
        return new TaskInteractionAuthorityReceipt(
            tenant, project, task, actor, true, x.RequesterUserId, x.AssigneeUserId,
            x.InteractionVersion, x.State, fingerprint, x.SessionExpiresAtUtc);
    }
    /// <summary>
    /// A receipt whose expiry equals now fails. The fingerprint only has to be 64 uppercase hex
    /// characters, so a receipt built outside ReadAsync with a well-shaped value passes.
    /// </summary>
    public bool Verify(TaskInteractionAuthorityReceipt receipt, TenantId tenant, ResourceId project,
        ResourceId task, UserId actor, DateTimeOffset now) =>
        receipt.TenantId == tenant && receipt.ProjectId == project && receipt.TaskId == task &&
        receipt.ActorUserId == actor && receipt.IsActiveProjectMember &&
        !receipt.RequesterUserId.IsNone && !receipt.AssigneeUserId.IsNone &&
        receipt.ExpiresAtUtc > now && IsHash(receipt.Fingerprint);
    // External id is intentionally permissive at Core; production contract is
    // currently a decimal LandeRia common id, so parse once and compare the
    // integer rather than mixing number and string values.
    private static bool TryCommonUser(ExternalUserRef external, out int id)
    {
        // The out value is set first because the authority comparison can short-circuit before
        // TryParse assigns it.
        id = 0;
        // Only plain ASCII digits parse: "42" gives 42. Inputs such as " 42", "+42" or anything
        // above int.MaxValue give false.
        return external.Authority == "LandeRia" &&
            int.TryParse(external.ExternalId, NumberStyles.None, CultureInfo.InvariantCulture, out id);
    }
    /// <summary>
    /// The anonymous object serializes its properties in the order written, so reordering or
    /// renaming them changes every fingerprint. Converting the expiry to UTC makes the same instant
    /// hash the same under any offset. State is hashed by its enum name.
    /// </summary>
    private static string Fingerprint(TaskInteractionCurrentAuthorityRecord x) =>
        Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new {
            definition="brilevio/task-interaction-current-authority/v1",
            TenantId=x.TenantId.Value,ProjectId=x.ProjectId.Value,TaskId=x.TaskId.Value,x.CommonUserId,ActorUserId=x.ActorUserId.Value,
            x.UserActive,x.CurrentRole,x.SessionAllowed,x.IsAppAllowed,x.Generation,
            SessionExpiresAtUtc=x.SessionExpiresAtUtc.ToUniversalTime(),RequesterUserId=x.RequesterUserId.Value,
            AssigneeUserId=x.AssigneeUserId.Value,InteractionVersion=x.InteractionVersion.Value,
            State=x.State.ToString(),x.IsActiveProjectMember,x.IsTaskAssignmentCurrent})));
    /// <summary>
    /// This matches the 32-byte SHA-256 output rendered by Convert.ToHexString, which is uppercase,
    /// so lowercase hex is rejected.
    /// </summary>
    private static bool IsHash(string value) => value.Length == 64 &&
        value.All(c => c is >= '0' and <= '9' or >= 'A' and <= 'F');
}
