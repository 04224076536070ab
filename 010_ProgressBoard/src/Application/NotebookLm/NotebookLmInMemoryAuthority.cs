/*
 * Keeps each project's NotebookLM authority state in memory, built once from seeds, and lets
 * callers read or change one project's state only through Access, under one shared lock.
 */
using ProgressBoard.Core.Identity;

namespace ProgressBoard.Application.NotebookLm;

public sealed class NotebookLmInMemoryAuthority
{
    private readonly object _sync = new();
    private readonly Dictionary<ResourceId, NotebookLmAuthorityState> _projects;

    public NotebookLmInMemoryAuthority(IEnumerable<NotebookLmAuthoritySeed> seeds)
    {
        ArgumentNullException.ThrowIfNull(seeds);
        // Duplicate project ids in the seeds make ToDictionary throw. A seed that is not enabled
        // starts as Disabled.
        _projects = seeds.ToDictionary(seed => seed.ProjectId, seed => new NotebookLmAuthorityState
        {
            Seed = seed,
            Version = seed.Version.Value,
            State = seed.Enabled ? NotebookLmConnectionState.NotLinked : NotebookLmConnectionState.Disabled
        });
    }

    /// <summary>
    /// The action runs inside the lock, so its reads and writes are not interleaved with other
    /// Access calls; an unknown project id throws rather than adding state.
    /// </summary>
    internal T Access<T>(ResourceId projectId, Func<NotebookLmAuthorityState, T> action)
    {
        lock (_sync)
        {
            if (!_projects.TryGetValue(projectId, out var state))
            {
                throw new KeyNotFoundException("NotebookLM project authority was not found.");
            }

            return action(state);
        }
    }
}
