/*
 * Defines legacy role kinds and read statuses, and the sink that records legacy authorization
 * observations.
 */
namespace ProgressBoard.Application.Authorization;

public enum LegacyRoleKind
{
    Admin = 0,
    Viewer = 1,
    Installer = 2,
    Unknown = 3,
    Missing = 4,
    Corrupt = 5
}

public enum LegacyRoleReadStatus
{
    Recognized = 0,
    DefaultDenied = 1
}

public interface ILandeRiaCompatibilityObservationSink
{
    Task<AuthObservationWriteResult> RecordAsync(
        RecordLegacyAuthObservationCommand command,
        CancellationToken cancellationToken);
}
