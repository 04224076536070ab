/*
 * Failure cases of the publish result. Each is a sealed record that carries only a code string.
 */
using ProgressBoard.Domain.Common;
namespace ProgressBoard.Application.File;
public abstract partial record PublishProjectFileVersionResult;
public sealed record PublishProjectFileVersionInvalid(string Code)
  : PublishProjectFileVersionResult;
public sealed record PublishProjectFileVersionConflict(string Code)
  : PublishProjectFileVersionResult;
public sealed record PublishProjectFileVersionUnavailable(string Code)
  : PublishProjectFileVersionResult;
/// <summary>
/// Unlike the other failures, this one also carries the operation id of the publish whose result is
/// uncertain.
/// </summary>
public sealed record PublishProjectFileVersionOutcomeUnknown(
  string Code,OperationId OperationId):PublishProjectFileVersionResult;
public sealed record PublishProjectFileVersionCancelled(string Code)
  : PublishProjectFileVersionResult;
