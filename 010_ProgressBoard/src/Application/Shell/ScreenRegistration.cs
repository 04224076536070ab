/*
 * Declares two positional records: one describes a single registered screen, with its route,
 * roles, capability, view model, state key and UI surface types, and the other carries the result
 * of checking the whole registry.
 */
using System.Diagnostics.CodeAnalysis;

namespace ProgressBoard.Application.Shell;

public sealed record ScreenRegistration(
    string ScreenId,
    string Route,
    ShellRole Roles,
    string Capability,
    string ViewModel,
    string StateKey,
    string LegacyReplacement,
    string TestId,
    ScreenImplementationState ImplementationState,
    IReadOnlyList<string> SurfaceTypes);

public sealed record ScreenRegistryValidation(
    bool IsValid,
    IReadOnlyList<string> MissingScreenIds,
    IReadOnlyList<string> DuplicateScreenIds,
    IReadOnlyList<string> DuplicateRoutes,
    IReadOnlyList<string> DuplicateStateKeys,
    IReadOnlyList<string> UnregisteredSurfaceTypes);
