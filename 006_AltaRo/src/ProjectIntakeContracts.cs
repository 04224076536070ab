/*
 * Immutable records hold an intake's stored state and the fields needed to create one, a result
 * pairs an outcome with that record, and a custom exception carries a message and an optional
 * cause.
 */
using System;

namespace AltaRo;

public sealed record ProjectIntakeRecord(
    Guid IntakeId,
    string? SourceApp,
    string? SourceCaseId,
    string? SourceVersion,
    ProjectIntakeStatus Status,
    string Title,
    string? Summary,
    string? PartnerId,
    string? RequestedBy,
    DateTimeOffset RequestedAt,
    string? ImportedProjectId,
    string? ImportedBy,
    DateTimeOffset? ImportedAt,
    long RowVersion);

/// <summary>
/// IntakeId, Status, RequestedAt, the import fields and RowVersion are absent here, so a create
/// request does not supply them.
/// </summary>
public sealed record ProjectIntakeCreateRequest(
    string? SourceApp,
    string? SourceCaseId,
    string? SourceVersion,
    string Title,
    string? Summary,
    string? PartnerId,
    string? RequestedBy);

public sealed record ProjectIntakeResult(ProjectIntakeOutcome Outcome, ProjectIntakeRecord Record);

public sealed class ProjectIntakeUnavailableException : Exception
{
    /// <summary>
    /// Inner defaults to null, so the exception can either wrap an underlying failure or be thrown
    /// with only a message.
    /// </summary>
    public ProjectIntakeUnavailableException(string message, Exception? inner = null) : base(message, inner)
    {
    }
}
