namespace ProgressBoard.Application.Migration;

/// <summary>
/// 레거시 이관 원자적 커밋 결과.
/// </summary>
public abstract record LegacyMigrationAtomicCommitResult;

/// <summary>
/// 레거시 이관 원자적 커밋 준비 완료 결과.
/// </summary>
/// <param name="Receipt">커밋 영수증.</param>
public sealed record LegacyMigrationAtomicCommitReady(
    LegacyMigrationAtomicCommitReceipt Receipt) : LegacyMigrationAtomicCommitResult;

/// <summary>
/// 레거시 이관 원자적 커밋 차단 결과.
/// </summary>
/// <param name="Code">차단 코드.</param>
/// <param name="SafeMessage">안전한 차단 메시지.</param>
public sealed record LegacyMigrationAtomicCommitBlocked(
    string Code,
    string SafeMessage) : LegacyMigrationAtomicCommitResult;

/// <summary>
/// 레거시 이관 원자적 커밋 충돌 결과.
/// </summary>
/// <param name="Code">충돌 코드.</param>
/// <param name="SafeMessage">안전한 충돌 메시지.</param>
public sealed record LegacyMigrationAtomicCommitConflict(
    string Code,
    string SafeMessage) : LegacyMigrationAtomicCommitResult;

/// <summary>
/// 레거시 이관 원자적 커밋 사용 불가 결과.
/// </summary>
/// <param name="Code">사용 불가 코드.</param>
/// <param name="SafeMessage">안전한 사용 불가 메시지.</param>
public sealed record LegacyMigrationAtomicCommitUnavailable(
    string Code,
    string SafeMessage) : LegacyMigrationAtomicCommitResult;
