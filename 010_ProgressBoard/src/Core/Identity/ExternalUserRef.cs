using System;

namespace ProgressBoard.Core.Identity;

/// <summary>
/// Cached reference to the external record (BriveNix IAM identity) used to verify this user,
/// keyed by a stable authority id, not multiple competing external user ids.
/// </summary>
public readonly record struct ExternalUserRef(string Authority, string ExternalId, DateTimeOffset LastVerifiedAtUtc)
{
    public const string LandeRiaAuthority = "LandeRia";

    /// <summary>
    /// Invariant culture keeps the digits locale-independent, e.g. 42 becomes "42".
    /// </summary>
    public static ExternalUserRef FromCommonUser(int commonUserId, DateTimeOffset verifiedAtUtc)
        => new(LandeRiaAuthority, commonUserId.ToString(System.Globalization.CultureInfo.InvariantCulture), verifiedAtUtc);

    /// <summary>
    /// A default ref has null strings, so it counts as empty.
    /// </summary>
    public bool IsEmpty =>
        string.IsNullOrWhiteSpace(Authority) || string.IsNullOrWhiteSpace(ExternalId);
}
