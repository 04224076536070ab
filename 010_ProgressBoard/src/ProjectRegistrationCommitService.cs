/*
 * Registers a new project in a fixed order: policy check, folder preparation, process root
 * creation, then a ledger commit supplied by the caller. When a step fails after preparation, the
 * earlier steps are undone in reverse order. Each outcome comes back as a result record, and only
 * a null project or delegate throws.
 */
using ProgressBoard.Application.ProcessFolders;

namespace ProgressBoard;

public sealed class ProjectRegistrationCommitService
{
    public async Task<ProjectRegistrationCommitResult> CommitAsync(
        string dataFolder,
        ProjectData project,
        Func<ProjectData, CancellationToken, Task<bool>> commitLedgerAsync,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(project);
        ArgumentNullException.ThrowIfNull(commitLedgerAsync);

        // The policy check runs before anything touches the data folder, so a denial here needs no
        // rollback.
        var (allowed, denyReason) = await ProjectFolder.TryValidateNewProjectPolicyAsync(cancellationToken);
        if (!allowed)
            return ProjectRegistrationCommitResult.Denied(denyReason);

        var preparation = ProjectFolder.PrepareNewProject(dataFolder, project);
        // A non-blank notice from preparation counts as a denial, and its text becomes the result
        // code.
        if (!string.IsNullOrWhiteSpace(preparation.Result.Notice))
            return ProjectRegistrationCommitResult.Denied(preparation.Result.Notice);

        // processCreated is kept so the later rollback calls receive the same flag this step
        // produced.
        var rootResult = ProcessFolderService.EnsureRoot(dataFolder, project, out var processCreated);
        if (!rootResult.Ok)
        {
            // Only the preparation is undone here, because the root step itself reported failure.
            ProjectFolder.RollbackPreparedNewProject(preparation);
            return ProjectRegistrationCommitResult.Denied(rootResult.Message);
        }

        try
        {
            // A false return from the delegate counts as a refused commit, not an error, and still
            // triggers full rollback.
            if (await commitLedgerAsync(project, cancellationToken))
                return ProjectRegistrationCommitResult.Committed(preparation.Result.Path);

            // Rollback removes the root first and then the preparation, the reverse of the order
            // they were created.
            ProcessFolderService.RollbackCreatedRoot(dataFolder, project, processCreated);
            ProjectFolder.RollbackPreparedNewProject(preparation);
            return ProjectRegistrationCommitResult.Denied("LEDGER_NOT_COMMITTED");
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // This branch applies only when this call's own token was cancelled; a cancellation
            // raised for any other token falls through to the general catch.
            ProcessFolderService.RollbackCreatedRoot(dataFolder, project, processCreated);
            ProjectFolder.RollbackPreparedNewProject(preparation);
            return ProjectRegistrationCommitResult.Denied("COMMIT_CANCELLED");
        }
        catch
        {
            // Any other exception from the commit is caught after rollback and reported as
            // LEDGER_COMMIT_FAILED instead of propagating.
            ProcessFolderService.RollbackCreatedRoot(dataFolder, project, processCreated);
            ProjectFolder.RollbackPreparedNewProject(preparation);
            return ProjectRegistrationCommitResult.Denied("LEDGER_COMMIT_FAILED");
        }
    }
}

public sealed record ProjectRegistrationCommitResult(bool Saved, string Code, string FolderPath)
{
    public static ProjectRegistrationCommitResult Committed(string folderPath) =>
        new(true, "OK", folderPath);

    /// <summary>
    /// A null code becomes COMMIT_DENIED, and a denied result always carries an empty folder path.
    /// </summary>
    public static ProjectRegistrationCommitResult Denied(string code) =>
        new(false, code ?? "COMMIT_DENIED", "");
}
