/*
 * Identifies one legacy plan entry by collection, key, property kind and value hash.
 */
using ProgressBoard.Domain.Migration;

namespace ProgressBoard.Application.Migration;

public sealed record LegacyPlanEntryReference(
    string CollectionName,
    string LegacyKey,
    LegacyPropertyKind PropertyKind,
    string ValueHash);
