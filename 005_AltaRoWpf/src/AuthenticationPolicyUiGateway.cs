/*
 * Holds the data exchanged between the admin window and an authentication policy backend: a
 * snapshot of the policy with three version numbers, a save request that sends those versions back
 * as expected values with an operation id, and the save outcome.
 */
using System;

namespace AltaRo.Wpf
{
    public sealed record AuthenticationPolicyUiState(
        bool RequireMfa,
        int MaxFailedAttempts,
        int LockoutMinutes,
        int AuthPolicyVersion,
        int MfaPolicyVersion,
        int LockoutPolicyVersion);

    /// <summary>
    /// The admin window fills the expected versions from its last read state and reuses OperationId
    /// when it retries after a failed save.
    /// </summary>
    public sealed record AuthenticationPolicyUiSaveRequest(
        bool RequireMfa,
        int MaxFailedAttempts,
        int LockoutMinutes,
        int ExpectedAuthPolicyVersion,
        int ExpectedMfaPolicyVersion,
        int ExpectedLockoutPolicyVersion,
        Guid OperationId);

    public sealed record AuthenticationPolicyUiSaveResult(
        bool Committed,
        bool Replayed,
        bool Cancelled,
        AuthenticationPolicyUiState Current,
        string Message);

    public interface IAuthenticationPolicyUiGateway
    {
        bool CanRead { get; }
        bool CanWrite { get; }
        AuthenticationPolicyUiState Read();
        AuthenticationPolicyUiSaveResult Save(AuthenticationPolicyUiSaveRequest request);
    }
}
