/*
 * Immutable positional record that bundles the session, project scope, operation id, task title
 * and content, assignees, optional due time and expected version into one value.
 */
using ProgressBoard.Application.Tasks;
using ProgressBoard.Core.Identity;
using ProgressBoard.Core.Session;
using ProgressBoard.Domain.Common;

namespace ProgressBoard.Application.ExternalOrder;

/// <summary>
/// Record equality compares every member, but CoAssignees uses the list's own Equals, which for
/// arrays and List&lt;T&gt; is reference identity; DueAtUtc may be null.
/// </summary>
public sealed record CreateExternalOrderTaskRequest(
    ActiveSession Session,
    ResourceKey ProjectScope,
    OperationId OperationId,
    ResourceId MiddleId,
    string Title,
    string Content,
    ActiveTaskMemberReceipt PrimaryAssignee,
    IReadOnlyList<ActiveTaskMemberReceipt> CoAssignees,
    DateTimeOffset? DueAtUtc,
    EntityVersion ExpectedMiddleVersion);
