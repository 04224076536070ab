/*
 * Holds plain records for a release check: the expected identifiers, a PEM public key, two signed
 * documents and the current time.
 */
using System;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace ProgressBoard.Application.Release
{
    public sealed record ReleaseGateInput(
        string ExpectedReleaseId,
        string ExpectedBuildId,
        string ExpectedAppId,
        string PublicKeyPem,
        SignedReleaseDocument Lease,
        SignedReleaseDocument ActivationState,
        DateTimeOffset CurrentUtc);

    /// <summary>
    /// Groups the release, build and app identifiers into one value.
    /// </summary>
    public sealed record ReleaseInstallationIdentity(
        string ReleaseId,
        string BuildId,
        string AppId);
}
