/*
 * Immutable data for calendar proposals: typed Guid ids, proposed items, a workspace snapshot with
 * capability flags, and the generate command.
 */
using ProgressBoard.Application.Common;
using ProgressBoard.Core.Identity;

namespace ProgressBoard.Application.Calendar;

/// <summary>
/// Separate wrapper types keep proposal and item ids from being swapped at compile time, while
/// still comparing by Guid value.
/// </summary>
public readonly record struct CalendarProposalId(Guid Value);

public readonly record struct CalendarProposalItemId(Guid Value);

public sealed record CalendarUnknownInput(
    string Code,
    string DisplayMessage);

public sealed record CalendarProposalItem(
    CalendarProposalItemId ItemId,
    ResourceId SourceResourceId,
    DateTimeOffset ProposedStart,
    DateTimeOffset ProposedEnd,
    bool IsAllDay,
    string SafeSummary,
    bool Selected);

/// <summary>
/// ProposalId and Mode are nullable but State is not, so a snapshot can carry a state with no
/// proposal id or mode.
/// </summary>
public sealed record CalendarWorkspaceSnapshot(
    CalendarProposalId? ProposalId,
    CalendarProposalMode? Mode,
    CalendarProposalState State,
    IReadOnlyList<CalendarUnknownInput> UnknownInputs,
    IReadOnlyList<CalendarProposalItem> Items,
    bool CanGenerate,
    bool CanEdit,
    bool CanApply,
    bool CanDiscard);

public sealed record GenerateCalendarProposalCommand(
    CommandContext Context,
    CalendarProposalMode Mode,
    string UserConditions);
