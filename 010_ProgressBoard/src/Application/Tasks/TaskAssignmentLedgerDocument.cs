/*
 * Groups task rows and handoff rows under one schema version number.
 */
namespace ProgressBoard.Application.Tasks;

internal sealed class TaskAssignmentLedgerDocument
{
    /// <summary>
    /// Defaults to 1 when not set.
    /// </summary>
    public int SchemaVersion { get; set; } = 1;
    public List<TaskAssignmentRow> Tasks { get; set; } = [];
    public List<TaskAssignmentHandoffRow> Handoffs { get; set; } = [];
}
