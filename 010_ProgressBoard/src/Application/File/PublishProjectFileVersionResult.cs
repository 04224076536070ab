/*
 * Two publish results derive from the abstract base: Ready carries the file id, published version
 * id and resulting file version, while Denied carries only a code string.
 */
using DomainEntityVersion = ProgressBoard.Domain.Common.EntityVersion;
using ProgressBoard.Core.Identity;

namespace ProgressBoard.Application.File;

public abstract partial record PublishProjectFileVersionResult;

public sealed record PublishProjectFileVersionReady 
    (ResourceId FileId, ResourceId PublishedVersionId, DomainEntityVersion FileVersion) 
    : PublishProjectFileVersionResult;

public sealed record PublishProjectFileVersionDenied(string Code) 
    : PublishProjectFileVersionResult;
