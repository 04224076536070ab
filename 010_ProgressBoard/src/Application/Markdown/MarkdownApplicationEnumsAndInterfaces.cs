/*
 * Declares the Markdown import, reference and rule-binding contracts. These include authorities
 * that resolve snapshots or resolutions from a request, a preview repository and service, a token
 * protector over canonical UTF-8 payloads, enums for attachment inspection state, and an audit
 * writer. Every method here is synchronous, unlike the Task-based ports in the file, folder and
 * hierarchy contracts.
 */
namespace ProgressBoard.Application.Markdown;

public enum MarkdownReferenceKind
{
    Node,
    Attachment
}

/// <summary>
/// This enum is internal, unlike the public enums around it, so it is visible only inside this
/// assembly. None has value 0, so it is the default of an unset field.
/// </summary>
internal enum MarkdownReferenceRejectionReason
{
    None,
    BatchShapeInvalid,
    TargetUnavailable,
    KindMismatch,
    VersionMismatch,
    MetadataInvalid,
    ScanNotClean,
    MediaTypeForbidden,
    MediaTypeMismatch,
    ContainerInspectionRequired,
    ContainerMismatch,
    ContainerUnexpected,
    ActiveContentDetected,
    PolyglotDetected,
    ScanPolicyMismatch,
    ContentHashInvalid,
    SingleAttachmentLimitExceeded,
    AggregateAttachmentLimitExceeded,
    AggregateAttachmentOverflow
}

/// <summary>
/// Has no None member, so the default value of the type is InvalidRequest, which is value 0.
/// </summary>
public enum MarkdownApplicationFailureCode
{
    InvalidRequest,
    SessionInactive,
    HashMismatch,
    VersionMismatch,
    TimestampInvalid,
    SchemaInvalid,
    ContentInvalid,
    TargetUnavailable,
    AclSnapshotStale,
    PreviewExpired,
    TokenInvalid,
    OperationConflict,
    PersistenceUnavailable
}

public interface IMarkdownSessionAuthority
{
    MarkdownSessionSnapshot Resolve(MarkdownRequestContext context);
}

public interface IMarkdownAttachmentScanPolicyAuthority
{
    MarkdownAttachmentScanPolicy Resolve(MarkdownRequestContext context);
}

public interface IMarkdownReferenceAuthority
{
    /// <summary>
    /// Takes one batch request and returns a read-only list of resolutions, not one call per
    /// reference.
    /// </summary>
    IReadOnlyList<MarkdownReferenceResolution> ResolveBatch(MarkdownReferenceBatchRequest request);
}

/// <summary>
/// Find returns a nullable result. CommitOnce reports through ImportPreviewCommitResult, and the
/// status kinds declared next are Created, Replayed, Conflict and Unavailable.
/// </summary>
public interface IMarkdownImportPreviewRepository
{
    StoredMarkdownImportPreview? Find(MarkdownOperationId operationId);
    ImportPreviewCommitResult CommitOnce(StoredMarkdownImportPreview preview);
}

public enum ImportPreviewCommitStatus
{
    Created,
    Replayed,
    Conflict,
    Unavailable
}

public interface IMarkdownImportPreviewService
{
    PrepareMarkdownImportPreviewResult Prepare(PrepareMarkdownImportPreviewRequest request);
    ValidateMarkdownImportPreviewResult Validate(ValidateMarkdownImportPreviewRequest request);
}

public interface IMarkdownImportAuthority
{
    MarkdownImportAuthoritySnapshot Resolve(MarkdownImportAuthorityRequest request);
}

/// <summary>
/// Protect turns canonical UTF-8 payload bytes into a string token. TryUnprotect takes such a
/// string and, by the usual Try convention, reports success through its bool and gives the bytes
/// through the out value.
/// </summary>
public interface IImportPreviewTokenProtector
{
    string Protect(ReadOnlyMemory<byte> canonicalPayloadUtf8);
    bool TryUnprotect(string protectedToken, out ReadOnlyMemory<byte> canonicalPayloadUtf8);
}

/// <summary>
/// Each of the four attachment state enums keeps an Unknown member separate from its definite
/// states, so a missing inspection result has its own value.
/// </summary>
public enum MarkdownAttachmentScanState
{
    Clean,
    Pending,
    Rejected,
    Unknown
}

public enum MarkdownAttachmentActiveContentState
{
    NoActiveContent,
    ActiveContentDetected,
    MacroDetected,
    ExternalRelationshipDetected,
    Unknown
}

public enum MarkdownAttachmentContainerState
{
    NotApplicable,
    Verified,
    EncryptedOrUnscannable,
    Unknown
}

public enum MarkdownAttachmentPolyglotState
{
    NotPolyglot,
    PolyglotDetected,
    Unknown
}

public interface IMarkdownReferenceAuthorizationService
{
    MarkdownReferenceAuthorizationResult Authorize(MarkdownReferenceAuthorizationRequest request);
}

public enum RuleBindingAuthorityStatus
{
    Resolved,
    SessionInactive,
    TargetUnavailable,
    Unavailable
}

public enum RuleBindingAuditOutcome
{
    Committed,
    Replayed,
    Conflict,
    Unavailable
}

public enum RuleBindingAuditResultCode
{
    Bound,
    Rejected
}

public interface IRuleBindingAuthority
{
    RuleBindingAuthorityResolution Resolve(RuleBindingAuthorityQuery query);
}

public interface IRuleBindingAuditWriter
{
    /// <summary>
    /// The @ prefix lets the contextual keyword record serve as the parameter name.
    /// </summary>
    RuleBindingAuditWriteResult AppendOrRead(RuleBindingAuditRecord @record);
}

public interface IMarkdownRuleBindingResolver
{
    ResolveRuleBindingsResult Resolve(ResolveRuleBindingsRequest request);
}
