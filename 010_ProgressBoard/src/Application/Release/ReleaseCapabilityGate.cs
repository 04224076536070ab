/*
 * Turns a release gate's verdict and a requested operation into a capability decision, then turns
 * that decision into the enabled state, reason code and Japanese explanation for the UI. Evaluate
 * passes any gate denial straight through. In any mode other than POST_EXPIRY_EXISTING_ONLY it
 * allows everything. In that mode it blocks AI use and entity creation, but allows updates that
 * name an existing entity. ToUiState reads only Allowed and Code.
 */
namespace ProgressBoard.Application.Release;

public sealed record ReleaseGateDecision(
    bool Allowed,
    string Code,
    DateTimeOffset? EffectiveExpiresAtUtc,
    string OperatingMode = "NORMAL")
{
    /// <summary>
    /// Leaves OperatingMode at its default "NORMAL" and sets no expiry.
    /// </summary>
    public static ReleaseGateDecision Denied(string code) => new(false, code, null);
}

public sealed record ReleaseOperationRequest(
    ReleaseCapability Capability,
    string? ExistingEntityId,
    bool CreatesNewEntity);

public sealed record ReleaseCapabilityDecision(
    bool Allowed,
    string Code,
    bool DatabaseWriteAllowed,
    bool ProviderCallAllowed,
    string OperatingMode);

public sealed record ReleaseCapabilityUiState(
    bool IsEnabled,
    string? DisabledReasonCode,
    string? DisabledExplanation);

public static class ReleaseCapabilityPolicy
{
    public static ReleaseCapabilityDecision Evaluate(
        ReleaseGateDecision gate,
        ReleaseOperationRequest request)
    {
        // The gate's own code is kept, and neither database writes nor provider calls are allowed.
        if (!gate.Allowed)
            return new ReleaseCapabilityDecision(false, gate.Code, false, false, gate.OperatingMode);

        // The ordinal, case-sensitive comparison treats every other mode string as normal
        // operation.
        if (gate.OperatingMode != "POST_EXPIRY_EXISTING_ONLY")
        {
            // Only AiUse gets a provider call, so other normal-mode operations may write to the
            // database but not call the provider.
            return new ReleaseCapabilityDecision(
                true,
                "ALLOW_NORMAL",
                true,
                request.Capability == ReleaseCapability.AiUse,
                gate.OperatingMode);
        }

        // AI use is checked first so that it gets its own code instead of falling through to
        // creation or existing-entity rules.
        if (request.Capability == ReleaseCapability.AiUse)
            return Denied("AI_USE_EXPIRED", gate.OperatingMode);

        // Listed capabilities always get their own code, even when CreatesNewEntity is false. An
        // unlisted capability with CreatesNewEntity true falls back to NEW_PROJECT_EXPIRED.
        var denialCode = request.Capability switch
        {
            ReleaseCapability.NewUser => "NEW_USER_EXPIRED",
            ReleaseCapability.NewProject or ReleaseCapability.CopyProject or
            ReleaseCapability.ApplyTemplate or ReleaseCapability.ImportProject or
            ReleaseCapability.SaveProjectAs or ReleaseCapability.RestoreAsNew => "NEW_PROJECT_EXPIRED",
            ReleaseCapability.NewMajor => "NEW_MAJOR_EXPIRED",
            ReleaseCapability.NewMiddle => "NEW_MIDDLE_EXPIRED",
            ReleaseCapability.NewTask => "NEW_TASK_EXPIRED",
            _ when request.CreatesNewEntity => "NEW_PROJECT_EXPIRED",
            _ => null
        };
        if (denialCode is not null)
            return Denied(denialCode, gate.OperatingMode);

        // A null, empty or whitespace-only identifier is denied.
        if (string.IsNullOrWhiteSpace(request.ExistingEntityId))
            return Denied("EXISTING_ENTITY_REQUIRED", gate.OperatingMode);

        return new ReleaseCapabilityDecision(true, "ALLOW_EXISTING", true, false, gate.OperatingMode);
    }

    /// <summary>
    /// モード確認失敗等でゲートが拒否した瞬間、利用確認操作を実行不能として表示する境界。
    /// 通常UIの有効化条件を置き換えず、既存の入力検証や追加承認を緩和しない。
    /// </summary>
    public static ReleaseCapabilityUiState ToUiState(ReleaseCapabilityDecision decision)
    {
        if (decision.Allowed)
            return new ReleaseCapabilityUiState(true, null, null);

        // Gate codes and any other code without its own entry get the generic explanation.
        return new ReleaseCapabilityUiState(
            false,
            decision.Code,
            decision.Code switch
            {
                "AI_USE_EXPIRED" => "期限後はAI利用できません。既存プロジェクトの編集は継続できます。",
                "NEW_USER_EXPIRED" => "期限後は新規ユーザーを登録できません。",
                "NEW_PROJECT_EXPIRED" => "期限後は新規プロジェクトを作成・複製・取込・復元できません。",
                "NEW_MAJOR_EXPIRED" => "期限後は新規Lタスクを作成できません。",
                "NEW_MIDDLE_EXPIRED" => "期限後は新規Mタスクを作成できません。",
                "NEW_TASK_EXPIRED" => "期限後は新規タスクを作成できません。",
                "EXISTING_ENTITY_REQUIRED" => "期限後の更新には既存データの識別子が必要です。",
                _ => "この操作は利用確認を通過していないため実行できません。"
            });
    }

    /// <summary>
    /// Unlike ReleaseGateDecision.Denied, this keeps the gate's operating mode.
    /// </summary>
    private static ReleaseCapabilityDecision Denied(string code, string mode) =>
        new(false, code, false, false, mode);
}
