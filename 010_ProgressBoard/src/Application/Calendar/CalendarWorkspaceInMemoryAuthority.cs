/*
 * Holds calendar workspace state in memory, one entry per seeded project, and serializes all
 * access through a single lock. Callers reach a project's state only through Access. Access runs
 * their delegate while the lock is held, so reads and changes to one or more fields happen
 * together.
 */
using ProgressBoard.Core.Identity;

namespace ProgressBoard.Application.Calendar;

internal sealed class CalendarWorkspaceState
{
    public required CalendarWorkspaceSeed Seed { get; init; }
    public long Version { get; set; }
    public CalendarProposalId? ProposalId { get; set; }
    public CalendarProposalMode? Mode { get; set; }
    /// <summary>
    /// A new workspace starts Discarded, with no proposal id, mode, items or pending apply.
    /// </summary>
    public CalendarProposalState State { get; set; } = CalendarProposalState.Discarded;
    public IReadOnlyList<CalendarUnknownInput> UnknownInputs { get; set; } = [];
    public IReadOnlyList<CalendarProposalItem> Items { get; set; } = [];
    public string SourceFingerprint { get; set; } = string.Empty;
    public string? PendingApplyOperationId { get; set; }
    public string? ApplyReceipt { get; set; }
    public bool ApplyOutcomeUnknown { get; set; }
    /// <summary>
    /// This is a plain mutable dictionary, so it is read and written from inside Access while the
    /// lock is held.
    /// </summary>
    public Dictionary<string, object?> Results { get; } = new(StringComparer.Ordinal);
}

public sealed class CalendarWorkspaceInMemoryAuthority
{
    private readonly Dictionary<ResourceId, CalendarWorkspaceState> _states;
    private readonly object _sync = new();

    public CalendarWorkspaceInMemoryAuthority(IEnumerable<CalendarWorkspaceSeed> seeds)
    {
        // ToDictionary throws on a duplicate ProjectId, so each project can be seeded only once.
        // The starting version is copied from Version.Value.
        _states = seeds.ToDictionary(
            keySelector: x => x.ProjectId,
            elementSelector: x => new CalendarWorkspaceState
            {
                Seed = x,
                Version = x.Version.Value
            });
    }

    /// <summary>
    /// The delegate runs inside the lock. An unknown project throws KeyNotFoundException, and the
    /// lock statement still releases the lock.
    /// </summary>
    internal T Access<T>(ResourceId projectId, Func<CalendarWorkspaceState, T> action)
    {
        lock (_sync)
        {
            return _states.TryGetValue(projectId, out var state)
                ? action(state)
                : throw new KeyNotFoundException("Calendar workspace was not found.");
        }
    }
}
