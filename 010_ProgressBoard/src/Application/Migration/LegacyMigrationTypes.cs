namespace ProgressBoard.Application.Migration;

// OutcomeUnknown is a separate top-level result kind (never a subtype of Failed).
public sealed record LegacyMigrationAtomicCommitOutcomeUnknown(
    string Code,
    string SafeMessage,
    LegacyMigrationOutcomeUnknownToken Token) : LegacyMigrationAtomicCommitResult;

/// <summary>
/// Cancellation is its own result kind, separate from the unknown outcome, and carries no token
/// because there is nothing left to check.
/// </summary>
public sealed record LegacyMigrationAtomicCommitCancelled(string Code, string SafeMessage) : LegacyMigrationAtomicCommitResult;
