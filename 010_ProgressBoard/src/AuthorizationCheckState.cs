/*
 * Tracks results of repeated authorization checks. A completed check, allowed or denied, clears
 * any failure streak. A thrown exception counts as a read failure: the first starts the streak,
 * and one warning is returned once warningAfter has elapsed since that start. Failures after that
 * are plain failures until the next success.
 */
using System;

namespace ProgressBoard;

/// <summary>認可確認の生存判定状態。UIへ依存しない。</summary>
public sealed class AuthorizationCheckState
{
    private readonly TimeSpan warningAfter;
    /// <summary>
    /// Null means no current failure streak.
    /// </summary>
    private DateTimeOffset? firstReadFailure;
    private bool warningShown;

    public AuthorizationCheckState(TimeSpan warningAfter)
    {
        this.warningAfter = warningAfter;
        LastErrorType = "";
    }

    public string LastErrorType { get; private set; }

    public AuthorizationCheckOutcome Check(Func<bool> check, DateTimeOffset now)
    {
        try
        {
            var allowed = check();
            // Any completed check resets the streak, whether it was allowed or denied.
            firstReadFailure = null;
            warningShown = false;
            LastErrorType = "";
            return allowed ? AuthorizationCheckOutcome.Allowed : AuthorizationCheckOutcome.Denied;
        }
        catch (Exception ex)
        {
            LastErrorType = ex.GetType().Name;
            if (firstReadFailure is null)
            {
                firstReadFailure = now;
                return AuthorizationCheckOutcome.ReadFailureStarted;
            }
            // For example, with warningAfter of 30s, failures at +10s give ReadFailure and at +30s
            // give ReadFailureWarning. Later failures give ReadFailure until a success.
            if (!warningShown && now - firstReadFailure.Value >= warningAfter)
            {
                warningShown = true;
                return AuthorizationCheckOutcome.ReadFailureWarning;
            }
            return AuthorizationCheckOutcome.ReadFailure;
        }
    }
}
