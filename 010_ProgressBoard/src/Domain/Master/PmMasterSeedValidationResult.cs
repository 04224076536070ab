namespace ProgressBoard.Domain.Master;

/// <summary>
/// Outcome of parsing and validating a bundled neutral master-seed set.
/// </summary>
public sealed record PmMasterSeedValidationResult(
    bool IsValid,
    IReadOnlyList<PmMasterSeedValidationIssue> Issues);
