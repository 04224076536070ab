/*
 * Data shapes for a two-step template flow: a preview request and the view it yields, then an
 * apply request and the result it reports.
 */
using ProgressBoard.Application.Common;
using ProgressBoard.Core.Identity;
using ProgressBoard.Domain.Common;

namespace ProgressBoard.Application.Master;

/// <summary>
/// The selection map is keyed by string codes, each mapped to a user.
/// </summary>
public sealed record StandardProjectTemplatePreviewRequest(
    QueryContext Context,
    Guid TemplateMasterId,
    EntityVersion SourceVersion,
    IReadOnlyDictionary<string, UserId> ResponsibilitySelections);

/// <summary>
/// The view holds current, added and resulting major counts, the per-major previews, missing codes
/// and validation failures, alongside CanApply.
/// </summary>
public sealed record StandardProjectTemplatePreviewView(
    Guid TemplateMasterId,
    string TemplateName,
    int CurrentMajorCount,
    int AddedMajorCount,
    int ResultingMajorCount,
    IReadOnlyList<TemplateMajorPreview> Majors,
    IReadOnlyList<string> MissingResponsibilityCodes,
    IReadOnlyList<PmMasterUiFailureCode> ValidationFailures,
    PreviewHash PreviewHash,
    EntityVersion SourceVersion,
    bool CanApply);

/// <summary>
/// Fields match the preview view's PreviewHash and SourceVersion, plus the selection map and an
/// OperationId.
/// </summary>
public sealed record StandardProjectTemplateApplyRequest(
    CommandContext Context,
    Guid TemplateMasterId,
    PreviewHash PreviewHash,
    EntityVersion SourceVersion,
    IReadOnlyDictionary<string, UserId> ResponsibilitySelections,
    OperationId OperationId);

/// <summary>
/// Reports created major and middle counts, with the project version and an OperationId.
/// </summary>
public sealed record StandardProjectTemplateApplyResult(
    int CreatedMajorCount,
    int CreatedMiddleCount,
    EntityVersion ProjectVersion,
    OperationId OperationId);
