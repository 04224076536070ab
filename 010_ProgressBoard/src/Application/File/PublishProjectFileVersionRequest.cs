/*
 * Groups an active session, project scope, operation id and two authority receipts into one
 * immutable request value.
 */
using ProgressBoard.Core.Identity;
using ProgressBoard.Core.Session;
using ProgressBoard.Domain.Common;

namespace ProgressBoard.Application.File;

public sealed record PublishProjectFileVersionRequest(ActiveSession Session, ResourceKey ProjectScope, OperationId OperationId, FilePublicationAuthorityReceipt FileReceipt, StagedFileVersionAuthorityReceipt StagedReceipt);
