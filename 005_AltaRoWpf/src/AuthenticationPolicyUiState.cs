namespace AltaRo.Wpf;

/// <summary>
/// Snapshot of authentication policy values displayed by the window.
/// 窗口显示的认证策略只读快照。
/// </summary>
/// <param name="RequireMfa">认证是否要求 MFA。</param>
/// <param name="MaxFailedAttempts">允许的最大失败次数。</param>
/// <param name="LockoutMinutes">锁定分钟数。</param>
/// <param name="AuthPolicyVersion">认证策略版本号。</param>
/// <param name="MfaPolicyVersion">MFA 策略版本号。</param>
/// <param name="LockoutPolicyVersion">锁定策略版本号。</param>
public sealed record AuthenticationPolicyUiState(bool RequireMfa, int MaxFailedAttempts, int LockoutMinutes, long AuthPolicyVersion, long MfaPolicyVersion, long LockoutPolicyVersion);
