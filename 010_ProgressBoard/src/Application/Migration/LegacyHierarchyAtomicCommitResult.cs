/*
 * Defines four sealed result records for an atomic legacy-hierarchy commit, each deriving from
 * LegacyHierarchyAtomicCommitResult and carrying a Code and SafeMessage.
 */
namespace ProgressBoard.Application.Migration;

public sealed record LegacyHierarchyAtomicCommitConflict(
    string Code,
    string SafeMessage) : LegacyHierarchyAtomicCommitResult;

public sealed record LegacyHierarchyAtomicCommitUnavailable(
    string Code,
    string SafeMessage) : LegacyHierarchyAtomicCommitResult;

/// <summary>
/// Of the four records, only this one also carries a token, alongside its Code and SafeMessage.
/// </summary>
public sealed record LegacyHierarchyAtomicCommitOutcomeUnknown(
    string Code,
    string SafeMessage,
    LegacyHierarchyAtomicOutcomeUnknownToken Token) : LegacyHierarchyAtomicCommitResult;

public sealed record LegacyHierarchyAtomicCommitCancelled(
    string Code,
    string SafeMessage) : LegacyHierarchyAtomicCommitResult;
