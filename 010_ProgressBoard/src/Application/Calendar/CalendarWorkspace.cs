/*
 * Declares the calendar proposal workflow: a planner builds a CalendarProposalPlan from a mode and
 * user conditions text, an atomic publisher takes a proposal's items with a source fingerprint,
 * and the query and command interfaces return CalendarWorkspaceSnapshot results. The commands
 * cover generate, edit, regenerate, apply and discard.
 */
using ProgressBoard.Application.Common;

namespace ProgressBoard.Application.Calendar
{
    /// <summary>
    /// DeadlineRecovery is 0, so an unset mode means deadline recovery.
    /// </summary>
    public enum CalendarProposalMode
    {
        DeadlineRecovery = 0,
        WorkloadBalance = 1,
        ExternalOrderResponse = 2,
        ReassignmentRecovery = 3,
        DependencyOrder = 4,
        UserSpecified = 5
    }

    /// <summary>
    /// Draft is 0, so an unset proposal state reads as Draft.
    /// </summary>
    public enum CalendarProposalState
    {
        Draft = 0,
        Ready = 1,
        Stale = 2,
        Applied = 3,
        Discarded = 4,
        Failed = 5
    }

    public interface ICalendarProposalPlanner
    {
        Task<ServiceResult<CalendarProposalPlan>> PlanAsync(
            CommandContext context,
            CalendarProposalMode mode,
            string userConditions,
            CancellationToken cancellationToken);
    }

    public interface ICalendarProposalAtomicPublisher
    {
        /// <summary>
        /// Takes the proposal id, its items and a source fingerprint in one call, so the dry run
        /// and the publish both work from the same arguments.
        /// </summary>
        Task<ServiceResult<UnitValue>> DryRunAndPublishAsync(
            CommandContext context,
            CalendarProposalId proposalId,
            IReadOnlyList<CalendarProposalItem> items,
            string sourceFingerprint,
            CancellationToken cancellationToken);
    }

    public interface ICalendarWorkspaceQuery
    {
        Task<ServiceResult<CalendarWorkspaceSnapshot>> GetAsync(
            ProgressBoard.Application.Common.QueryContext context,
            CancellationToken cancellationToken);
    }

    public interface ICalendarWorkspaceCommands
    {
        /// <summary>
        /// Each command returns the whole CalendarWorkspaceSnapshot, so callers can redraw from the
        /// result without a separate GetAsync.
        /// </summary>
        Task<ServiceResult<CalendarWorkspaceSnapshot>> GenerateAsync(
            GenerateCalendarProposalCommand command,
            CancellationToken cancellationToken);

        Task<ServiceResult<CalendarWorkspaceSnapshot>> EditAsync(
            EditCalendarProposalCommand command,
            CancellationToken cancellationToken);

        Task<ServiceResult<CalendarWorkspaceSnapshot>> RegenerateAsync(
            RegenerateCalendarProposalCommand command,
            CancellationToken cancellationToken);

        Task<ServiceResult<CalendarWorkspaceSnapshot>> ApplyAsync(
            ApplyCalendarProposalCommand command,
            CancellationToken cancellationToken);

        Task<ServiceResult<CalendarWorkspaceSnapshot>> DiscardAsync(
            DiscardCalendarProposalCommand command,
            CancellationToken cancellationToken);
    }
}
