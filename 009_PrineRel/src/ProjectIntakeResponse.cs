/// <summary>
/// Immutable intake reply carrying a row version and a string request time.
/// </summary>
public sealed record ProjectIntakeResponse(Guid IntakeId, string Status, string SourceCaseId, string SourceVersion,
    long RowVersion, string RequestedAt);
