/*
 * Reads the current interaction authority record for a single query object.
 */
namespace ProgressBoard.Application.Tasks;

public interface ITaskInteractionCurrentAuthorityReader
{
    Task<TaskInteractionCurrentAuthorityRecord> ReadAsync(
        TaskInteractionCurrentAuthorityQuery query,
        CancellationToken ct);
}
