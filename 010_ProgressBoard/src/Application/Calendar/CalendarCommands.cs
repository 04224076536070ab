/*
 * Command records carry a command context and a proposal id for editing, regenerating, applying or
 * discarding a calendar proposal. A seed record gives a project's starting workspace.
 */
using ProgressBoard.Core.Identity;
using ProgressBoard.Domain.Common;

namespace ProgressBoard.Application.Calendar;

public sealed record EditCalendarProposalCommand(
    ProgressBoard.Application.Common.CommandContext Context,
    CalendarProposalId ProposalId,
    CalendarProposalItem Item);

public sealed record RegenerateCalendarProposalCommand(
    ProgressBoard.Application.Common.CommandContext Context,
    CalendarProposalId ProposalId,
    string UserConditions);

public sealed record ApplyCalendarProposalCommand(
    ProgressBoard.Application.Common.CommandContext Context,
    CalendarProposalId ProposalId,
    IReadOnlySet<CalendarProposalItemId> SelectedItems);

public sealed record DiscardCalendarProposalCommand(
    ProgressBoard.Application.Common.CommandContext Context,
    CalendarProposalId ProposalId);

/// <summary>
/// The in-memory authority keys its workspaces by ProjectId and takes its starting version from
/// Version.
/// </summary>
public sealed record CalendarWorkspaceSeed(
    TenantId TenantId,
    ResourceId ProjectId,
    EntityVersion Version);
