/*
 * Defines the result records returned by the capacity-cleanup commands. Each one passes the shared
 * fields (outcome, case id, resolution state, case version, failure code and safe message) to the
 * base result record, and most add one payload for their command. A caller can pass a result's
 * State to IsTerminal to tell whether the case is finished.
 */
using System;
using ProgressBoard.Core.Identity;
using ProgressBoard.Domain.Common;

namespace ProgressBoard.Application.NotebookLm;

/// <summary>
/// The opened guide travels with the result as a signed guide. All the base fields are forwarded
/// positionally, unchanged, to the base record.
/// </summary>
public sealed record OpenCleanupGuideResult(Domain.Common.CommandOutcome Outcome, Guid CaseId, NotebookLmCapacityResolutionState State, Domain.Common.EntityVersion CaseVersion, NotebookLmCapacityFailureCode FailureCode, string SafeMessage, SignedNotebookLmGuide Guide) : NotebookLmCapacityCommandResult(Outcome, CaseId, State, CaseVersion, FailureCode, SafeMessage);
/// <summary>
/// Adds the browser open status, which is reported separately from the command outcome.
/// </summary>
public sealed record OpenNotebookForCleanupResult(Domain.Common.CommandOutcome Outcome, Guid CaseId, NotebookLmCapacityResolutionState State, Domain.Common.EntityVersion CaseVersion, NotebookLmCapacityFailureCode FailureCode, string SafeMessage, NotebookLmBrowserOpenStatus BrowserStatus) : NotebookLmCapacityCommandResult(Outcome, CaseId, State, CaseVersion, FailureCode, SafeMessage);
/// <summary>
/// Confirmed carries whether the cleanup confirmation was recorded as given.
/// </summary>
public sealed record RecordCleanupConfirmationResult(Domain.Common.CommandOutcome Outcome, Guid CaseId, NotebookLmCapacityResolutionState State, Domain.Common.EntityVersion CaseVersion, NotebookLmCapacityFailureCode FailureCode, string SafeMessage, bool Confirmed) : NotebookLmCapacityCommandResult(Outcome, CaseId, State, CaseVersion, FailureCode, SafeMessage);
/// <summary>
/// VerifiedUsage is nullable, so a result can carry no usage figure. WarningThreshold and Limit are
/// always present.
/// </summary>
public sealed record CapacityVerificationResult(Domain.Common.CommandOutcome Outcome, Guid CaseId, NotebookLmCapacityResolutionState State, Domain.Common.EntityVersion CaseVersion, NotebookLmCapacityFailureCode FailureCode, string SafeMessage, NotebookLmCapacityVerificationMode VerificationMode, int? VerifiedUsage, int WarningThreshold, int Limit) : NotebookLmCapacityCommandResult(Outcome, CaseId, State, CaseVersion, FailureCode, SafeMessage);
/// <summary>
/// Adds no fields. Because record equality also compares the runtime type, it never equals another
/// result type that holds the same base values.
/// </summary>
public sealed record CancelCleanupResult(Domain.Common.CommandOutcome Outcome, Guid CaseId, NotebookLmCapacityResolutionState State, Domain.Common.EntityVersion CaseVersion, NotebookLmCapacityFailureCode FailureCode, string SafeMessage) : NotebookLmCapacityCommandResult(Outcome, CaseId, State, CaseVersion, FailureCode, SafeMessage);
/// <summary>
/// Only Resolved and Cancelled count as final; every other resolution
/// state still permits further cleanup commands on the case.
/// </summary>
public static class NotebookLmCapacityStateRules { public static bool IsTerminal(NotebookLmCapacityResolutionState state)=>state is NotebookLmCapacityResolutionState.Resolved or NotebookLmCapacityResolutionState.Cancelled; }
