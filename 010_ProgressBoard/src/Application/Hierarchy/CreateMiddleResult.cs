/*
 * Outcome of creating a middle item: a ready record with id, order, version and palette values, or
 * a denied record with a code.
 */
using ProgressBoard.Core.Identity;
using ProgressBoard.Domain.Common;

namespace ProgressBoard.Application.Hierarchy;
/// <summary>
/// Abstract base, so callers switch on the concrete case.
/// </summary>
public abstract record CreateMiddleResult;
public sealed record CreateMiddleReady(
    ResourceId MiddleId, int DisplayOrder, EntityVersion Version, string DefaultPaletteToken, string PaletteVersion) : CreateMiddleResult;
public sealed record CreateMiddleDenied(string Code) : CreateMiddleResult;
