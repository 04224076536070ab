/*
 * Immutable record that bundles a session, project scope, operation id, lease command and four
 * receipts into one request value.
 */
using ProgressBoard.Core.Identity;
using ProgressBoard.Core.Session;
using ProgressBoard.Domain.Common;

namespace ProgressBoard.Application.File;

/// <summary>
/// Record equality compares all eight components, each by its own Equals.
/// </summary>
public sealed record ManageProjectFileEditLeaseRequest(
    ActiveSession Session,
    ResourceKey ProjectScope,
    OperationId OperationId,
    FileEditLeaseCommand Command,
    FileEditAuthorityReceipt FileReceipt,
    FileEditFolderAuthorityReceipt FolderReceipt,
    FileEditLeasePolicyReceipt PolicyReceipt,
    FileEditLeaseAuthorityReceipt LeaseReceipt);
