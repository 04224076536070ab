/*
 * Immutable records bundle request context: the session, the screen's scope, optional resource ids
 * and active filters, and the capability code the request needs.
 */
using ProgressBoard.Core.Identity;
using ProgressBoard.Core.Session;
using ProgressBoard.Domain.Common;

namespace ProgressBoard.Application.Common;

public sealed record TypedScreenContext(
    string ScreenId,
    ResourceKey Scope,
    ResourceId? MajorId,
    ResourceId? MiddleId,
    ResourceId? TaskId,
    ResourceId? DocumentId,
    Guid? EventId,
    IReadOnlyDictionary<string, string> ActiveFilters
);

public sealed record QueryContext(
    ActiveSession Session,
    TypedScreenContext Screen,
    string RequiredCapabilityCode,
    EntityVersion? KnownVersion
);

/// <summary>
/// Unlike QueryContext, a command must carry an ExpectedVersion and an OperationId; neither is
/// declared nullable.
/// </summary>
public sealed record CommandContext(
    ActiveSession Session,
    TypedScreenContext Screen,
    string RequiredCapabilityCode,
    EntityVersion ExpectedVersion,
    OperationId OperationId
);
