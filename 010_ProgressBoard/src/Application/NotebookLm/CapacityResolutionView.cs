/*
 * Immutable record that hands one capacity case's state back to callers: its links to related
 * cases, version, usage figures against threshold and limit, guide, browser status and failure
 * code.
 */
using System;
using ProgressBoard.Domain.Common;

namespace ProgressBoard.Application.NotebookLm;

/// <summary>
/// Record equality compares all thirteen members, each by its own Equals.
/// </summary>
public sealed record CapacityResolutionView(
    Guid CaseId, Guid? PreviousCaseId, Guid? SupersedesCaseId, NotebookLmCapacityResolutionState State,
    EntityVersion CaseVersion, string PolicyVersion, int ObservedUsage, int WarningThreshold, int Limit,
    SignedNotebookLmGuide Guide, NotebookLmBrowserOpenStatus BrowserStatus, bool ManualCleanupConfirmed,
    NotebookLmCapacityFailureCode FailureCode);
