/*
 * Two asynchronous contracts for a NotebookLm capacity case: a service that opens a resolution
 * view and verifies after manual cleanup, and a command set with one method per step, from opening
 * the cleanup guide or notebook through recording confirmation to verifying or cancelling.
 */
using ProgressBoard.Core.Identity;

namespace ProgressBoard.Application.NotebookLm;

public interface INotebookLmCapacityResolutionService
{
    Task<CapacityResolutionView> OpenAsync(
        CapacityResolutionRequest request,
        CancellationToken cancellationToken);

    Task<CapacityVerificationResult> VerifyAfterManualCleanupAsync(
        CapacityVerificationRequest request,
        CancellationToken cancellationToken);
}

public interface INotebookLmCapacityResolutionCommands
{
    Task<OpenCleanupGuideResult> OpenCleanupGuideAsync(
        OpenNotebookLmCleanupGuideCommand input,
        CancellationToken cancellationToken);

    Task<OpenNotebookForCleanupResult> OpenNotebookForCleanupAsync(
        OpenNotebookLmForCleanupCommand input,
        CancellationToken cancellationToken);

    Task<RecordCleanupConfirmationResult> RecordManualCleanupConfirmationAsync(
        RecordNotebookLmManualCleanupConfirmationCommand input,
        CancellationToken cancellationToken);

    /// <summary>
    /// This returns the same CapacityVerificationResult type as VerifyAfterManualCleanupAsync, so
    /// both verification paths share one result shape.
    /// </summary>
    Task<CapacityVerificationResult> VerifyCapacityAsync(
        VerifyNotebookLmCapacityCommand input,
        CancellationToken cancellationToken);

    Task<CancelCleanupResult> CancelCleanupAsync(
        CancelNotebookLmCleanupCommand input,
        CancellationToken cancellationToken);
}
