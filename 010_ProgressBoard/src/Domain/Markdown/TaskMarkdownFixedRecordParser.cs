/*
 * Lists the failure codes for parsing task Markdown records, along with the enums for signed
 * policies: scope, effect, priority, section heading and failure code. None of the members sets an
 * explicit value, so each one's number is its position in the list. Inserting or reordering
 * members changes any stored or compared numbers.
 */
using System.Globalization;

namespace ProgressBoard.Domain.Markdown;

public enum ParseFailureCode
{
    EncodingInvalid,
    DialectSyntaxUnknown,
    AstNodeForbidden,
    FrontmatterMissing,
    ServerOwnedFieldClaimed,
    UnknownField,
    DuplicateField,
    InvalidType,
    InvalidUri,
    InvalidAttachment,
    LimitExceeded,
    CanonicalizationMismatch,
    HashMismatch,
    VersionMismatch,
    TimestampInvalid,
}

public enum SignedPolicyScope
{
    Global,
    Tenant,
    Screen,
    Project,
    BasicInfo,
    Major,
    Middle,
    Task,
    Document,
    Calendar,
    Admin,
    UserProfile,
}

public enum SignedPolicyEffect
{
    Allow,
    Deny,
    RequireConfirmation,
}

/// <summary>
/// The members P0, P1 and P2 get the underlying values 0, 1 and 2, so comparing them numerically
/// follows declaration order.
/// </summary>
public enum SignedPolicyPriority
{
    P0,
    P1,
    P2,
}

public enum SignedPolicyHeadingCode
{
    Identity,
    Purpose,
    AllowedContext,
    AllowedFunctions,
    RequiredUserConfirmation,
    ForbiddenActions,
    OutputAndSavePolicy,
    FailureBehavior,
    RelatedRequirements,
}

public enum SignedPolicyFailureCode
{
    SchemaInvalid,
    ExactContentDuplicate,
    BindingInvalid,
    SessionInactive,
    TargetUnavailable,
    CapabilityDenied,
    OperationConflict,
    AuditUnavailable,
    RuleConflict,
    P0Missing,
}
