/*
 * Asks to record one observation, carrying the entity version the caller expects and an operation
 * id.
 */
using ProgressBoard.Domain.Common;

namespace ProgressBoard.Application.Authorization;

public sealed record RecordLegacyAuthObservationCommand(
    LegacyAuthRoleObservation Observation,
    EntityVersion ExpectedVersion,
    OperationId OperationId);
