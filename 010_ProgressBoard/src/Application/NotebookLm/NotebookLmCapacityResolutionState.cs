/*
 * Enumerations for the capacity resolution flow. None of them sets explicit values, so each
 * numbers its members from 0 in declared order.
 */
namespace ProgressBoard.Application.NotebookLm;

public enum NotebookLmBrowserOpenStatus
{
    NotRequested,
    Opened,
    Failed,
    Cancelled,
}

public enum NotebookLmCapacityFailureCode
{
    /// <summary>
    /// None is value 0 and so the default of an unset code.
    /// </summary>
    None,
    InvalidInput,
    SessionNotActive,
    CapabilityDenied,
    TenantMismatch,
    CaseNotFound,
    CaseVersionConflict,
    PolicyVersionChanged,
    GuideSignatureInvalid,
    GuideHashMismatch,
    GuideUnavailable,
    BrowserLaunchFailed,
    ManualConfirmationRequired,
    ConnectorUnavailable,
    ManualReloadRequired,
    StillExceeded,
    OutcomeUnknown,
    TerminalCaseCannotBeReused,
    Cancelled,
}

/// <summary>
/// StillExceeded, OutcomeUnknown and Cancelled also appear as failure codes, but the two enums are
/// distinct types whose numbers differ: StillExceeded is 6 here and 15 there.
/// </summary>
public enum NotebookLmCapacityResolutionState
{
    Warning,
    ManualCleanupRequired,
    BrowserOpened,
    UserConfirmed,
    VerificationPending,
    Resolved,
    StillExceeded,
    OutcomeUnknown,
    Cancelled,
}

public enum NotebookLmCapacityVerificationMode
{
    Connector,
    ManualReload,
}

public enum NotebookLmGuideAssetClassification
{
    BrilevioPublicHelpAsset,
}

public enum NotebookLmGuidePresentation
{
    SignedImageAndText,
    TextAlternativeOnly,
}
