/*
 * Abstract results carry a CommandOutcome; ServiceFailure pairs a code with a message.
 */
using ProgressBoard.Domain.Common;

namespace ProgressBoard.Application.Common;

public abstract record ServiceResult<T>(CommandOutcome Outcome);

public sealed record ServiceFailure(string Code, string SafeMessage);
