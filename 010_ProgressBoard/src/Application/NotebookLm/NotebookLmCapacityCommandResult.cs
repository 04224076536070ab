/*
 * Abstract result shape reporting the outcome, case, resolution state, case version, failure code
 * and a message; only derived records can instantiate it.
 */
using ProgressBoard.Domain.Common;

namespace ProgressBoard.Application.NotebookLm;

public abstract record NotebookLmCapacityCommandResult(
    CommandOutcome Outcome,
    Guid CaseId,
    NotebookLmCapacityResolutionState State,
    EntityVersion CaseVersion,
    NotebookLmCapacityFailureCode FailureCode,
    string SafeMessage);
