/*
 * Twenty admin access modes. The enum has no [Flags] attribute, so a value holds one mode, and
 * MasterManage is value 0, the default.
 */
namespace ProgressBoard.Domain.Markdown;

public enum AdminAccessMode
{
    MasterManage,
    UserManagement,
    NotebookLmOptionManagement,
    RetentionManage,
    RetentionPurgeApprovalOnly,
    LegalHoldReleaseRequest,
    LegalHoldReleaseApprovalOnly,
    PackageManage,
    PackageApprovalOnly,
    ReleaseNoteRead,
    FeedbackManage,
    DiagnosticsRead,
    IncidentRead,
    SecurityIncidentRead,
    RecoveryManage,
    RecoveryApprovalOnly,
    PromptManage,
    SkillPackageConversion,
    ServerManage,
    ServerApprovalOnly,
}
