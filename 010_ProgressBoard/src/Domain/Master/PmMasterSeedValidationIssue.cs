namespace ProgressBoard.Domain.Master;

/// <summary>
/// Safe validation issue safe for user/log scrubbing. Never carries raw row content.
/// </summary>
public sealed record PmMasterSeedValidationIssue(
    string Code,
    string SafeMessage);
