/*
 * Result of a navigation mutation: whether it changed, entity and message.
 */
namespace ProgressBoard.Application.Hierarchy;

public sealed record HierarchyNavigationMutationResult(bool Changed, Guid? EntityId, string Message);
