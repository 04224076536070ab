/*
 * An immutable value record of a handle, common user ID, generation and app ID.
 */
namespace ProgressBoard.Application.Tasks;

public sealed record TaskInteractionSessionBinding(string Handle, int CommonUserId, string Generation, string AppId);
