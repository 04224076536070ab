using System;

namespace AltaRo.Wpf;

/// <summary>
/// Immutable save request for authentication policy values.
/// 不可变的认证策略保存请求。
/// </summary>
/// <param name="RequireMfa">是否要求 MFA。</param>
/// <param name="MaxFailedAttempts">失败次数上限。</param>
/// <param name="LockoutMinutes">锁定分钟数。</param>
/// <param name="ExpectedAuthPolicyVersion">认证策略期望版本号。</param>
/// <param name="ExpectedMfaPolicyVersion">MFA 策略期望版本号。</param>
/// <param name="ExpectedLockoutPolicyVersion">锁定策略期望版本号。</param>
/// <param name="OperationId">幂等请求编号。</param>
public sealed record AuthenticationPolicyUiSaveRequest(bool RequireMfa, int MaxFailedAttempts, int LockoutMinutes, long ExpectedAuthPolicyVersion, long ExpectedMfaPolicyVersion, long ExpectedLockoutPolicyVersion, Guid OperationId);
