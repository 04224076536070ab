/*
 * Connection states for the NotebookLm link; Disabled is value 0 and so the default.
 */
namespace ProgressBoard.Application.NotebookLm;

public enum NotebookLmConnectionState
{
    Disabled,
    NotLinked,
    Ready,
    AuthenticationRequired,
    Uploading,
    Processing,
    Completed,
    Failed,
    OutcomeUnknown,
}
