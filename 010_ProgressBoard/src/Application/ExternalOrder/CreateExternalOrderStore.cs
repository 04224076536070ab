using ProgressBoard.Core.Identity;
using ProgressBoard.Domain.Common;
using ProgressBoard.Domain.ExternalOrder;
using ProgressBoard.Domain.Tasks;

namespace ProgressBoard.Application.ExternalOrder;

/// <summary>
/// 외부발주 신규 생성의 실제 저장소 포트 결과.
/// </summary>
public sealed record CreateExternalOrderStoreReceipt(
    CreateExternalOrderStoreOutcome Outcome,
    TenantId TenantId,
    ResourceId ProjectId,
    ResourceId MajorId,
    ResourceId MiddleId,
    ResourceId TaskId,
    ResourceId OrderId,
    TaskKind TaskKind,
    TaskWorkState WorkState,
    TaskClosureState ClosureState,
    ExternalOrderLifecycleState OrderState,
    ExternalNotificationState NotificationState,
    EntityVersion PreviousMiddleVersion,
    EntityVersion NewMiddleVersion,
    EntityVersion TaskVersion,
    EntityVersion OrderVersion,
    OperationId OperationId,
    string IntentFingerprint,
    int TaskRows,
    int ExternalOrderRows,
    int AssignmentRows,
    int TaskEvents,
    int ExternalOrderEvents,
    int MiddleUpdateRows,
    int SupplierRows,
    int NotificationRows,
    int OutboxRows,
    int MailRows,
    int AclRows,
    int UserRows);

