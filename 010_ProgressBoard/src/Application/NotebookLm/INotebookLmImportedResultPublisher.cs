/*
 * Publishes one imported result from raw bytes plus its display name and SHA-256 string, and
 * reports only success or failure through ServiceResult<UnitValue>.
 */
using System.Buffers;
using ProgressBoard.Application.Common;
using ProgressBoard.Core.Identity;

namespace ProgressBoard.Application.NotebookLm;

public interface INotebookLmImportedResultPublisher
{
    Task<ServiceResult<UnitValue>> PublishAsync(
        CommandContext context,
        string displayName,
        ReadOnlyMemory<byte> bytes,
        string sha256,
        CancellationToken cancellationToken);
}
