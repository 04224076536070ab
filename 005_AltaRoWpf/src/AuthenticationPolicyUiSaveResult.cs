namespace AltaRo.Wpf;

/// <summary>
/// Save result consumed by view-model application logic.
/// 传给视图模型应用逻辑的保存结果。
/// </summary>
/// <param name="Committed">是否写库成功。</param>
/// <param name="Replayed">是否幂等重放。</param>
/// <param name="Message">消息文本。</param>
/// <param name="Current">当前可用策略快照。</param>
public sealed record AuthenticationPolicyUiSaveResult(bool Committed, bool Replayed, string Message, AuthenticationPolicyUiState Current);
