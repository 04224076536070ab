/*
 * Bundles the inputs for one legacy hierarchy mapping run: source envelope, token inventory,
 * policy, stable ID mappings and quarantine witnesses.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using ProgressBoard.Domain.Migration;

namespace ProgressBoard.Application.Migration;

/// <summary>
/// Record equality compares the two lists by reference, so requests with equal contents in separate
/// lists are unequal.
/// </summary>
public sealed record LegacyHierarchyMappingRequest(
    LegacyProjectSourceEnvelopeReady Envelope,
    LegacySourceTokenInventoryReady Inventory,
    LegacyHierarchyMappingPolicy Policy,
    IReadOnlyList<LegacyIdMapping> StableMappings,
    IReadOnlyList<LegacyHierarchyQuarantineWitness> QuarantineWitnesses);
