/*
 * Pairs a structure color target kind with the id of its target.
 */
namespace ProgressBoard.Domain.Master;

public sealed record StructureColorTarget(StructureColorTargetKind Kind, Guid TargetId);
