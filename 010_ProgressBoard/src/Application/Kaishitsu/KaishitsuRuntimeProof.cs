
/*
 * Immutable records holding the results of a runtime check: KaishitsuRuntimeProof carries build,
 * session and role identity, one negative authorization case and a list of
 * KaishitsuRuntimeScreenProof entries, each recording a screen's route, types, control counts and
 * pipeline flags.
 */
namespace ProgressBoard.Application.Kaishitsu;

/// <summary>
/// The last four booleans record route resolution, factory invocation, view instantiation and view
/// opening as separate stages.
/// </summary>
public sealed record KaishitsuRuntimeScreenProof(
    string ScreenId,
    string Route,
    string RegistrySurfaceType,
    string ResolvedViewType,
    string ActualInstanceType,
    string ImplementationState,
    string Label,
    int ButtonCount,
    int ExitControlCount,
    IReadOnlyList<string> CommonActionIds,
    IReadOnlyList<string> ReceptionTypes,
    bool ReleaseEnabled,
    string HostMode,
    ReleaseScreenAuthorization Authorization,
    bool RouteResolved,
    bool FactoryInvoked,
    bool ViewInstantiated,
    bool ViewOpened);

/// <summary>
/// The Negative-prefixed fields describe one case kept apart from the per-screen entries in
/// Screens.
/// </summary>
public sealed record KaishitsuRuntimeProof(
    string BuildId,
    string SessionId,
    string SessionIdentityHash,
    string Role,
    ReleaseScreenAuthorization NegativeAuthorization,
    bool NegativeFactoryInvoked,
    bool NegativeViewInstantiated,
    string NegativeInstanceType,
    bool NegativeViewOpened,
    int RegistryCount,
    IReadOnlyList<KaishitsuRuntimeScreenProof> Screens);
