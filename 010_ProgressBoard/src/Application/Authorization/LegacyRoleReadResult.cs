/*
 * Holds one legacy role read, with its raw value, role, status and reason; IsDefaultDenied only
 * tests the status.
 */
namespace ProgressBoard.Application.Authorization;

public sealed record LegacyRoleReadResult(
    string RawValue,
    LegacyRoleKind Role,
    LegacyRoleReadStatus Status,
    string ReasonCode)
{
    public bool IsDefaultDenied => Status == LegacyRoleReadStatus.DefaultDenied;
}
