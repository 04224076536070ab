namespace ProgressBoard.Application.Migration;

/// <summary>
/// 外周で固定した移行元Envelopeと送信証跡を受け取る入力契約
/// </summary>
public sealed record LegacyMigrationDryRunRequest(
    LegacyProjectSourceEnvelopeReady SourceEnvelope,
    LegacyMigrationDryRunContext Context);

/// <summary>
/// 画面ActorとOperationIdを認可および監査判定へ受け渡す
/// </summary>
public sealed record LegacyMigrationDryRunContext(
    string ActorUserId,
    string RequestId);
