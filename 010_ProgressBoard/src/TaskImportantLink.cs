/*
 * Immutable records holding a link tied to a project and task, and a file's details.
 */
using System;

namespace ProgressBoard;

public sealed record TaskImportantLink(Guid LinkId, Guid ProjectId, Guid TaskId, string DisplayName, string Url, int RegisteredByUserId = 0);

public sealed record TaskImportantFile(string Name, string Path, long Size, DateTime Changed)
{
    /// <summary>
    /// Converting to text yields only Name instead of the record's default list of all members.
    /// </summary>
    public override string ToString() => Name;
}
