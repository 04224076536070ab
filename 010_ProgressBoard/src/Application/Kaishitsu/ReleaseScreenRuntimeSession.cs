/*
 * Positional record grouping a screen session's handle, identity hash, role, active session and
 * capabilities.
 */
using ProgressBoard.Core.Session;

namespace ProgressBoard.Application.Kaishitsu;

public sealed record ReleaseScreenRuntimeSession(
    string SessionHandle,
    string SessionIdentityHash,
    string Role,
    ActiveSession ActiveSession,
    IReadOnlySet<string> GrantedCapabilities);
