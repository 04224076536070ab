/*
 * Declares the PM master application services for user structure colors, project color migration,
 * master seeding and the standard project template. Each service pairs a preview call with an
 * apply, save or reset call, and every call returns a ServiceResult. The first two services take a
 * QueryContext for previews and a CommandContext for changes, while the seed and template services
 * carry everything in their request objects. PmMasterUiFailureCode and PmMasterUiContractVersion
 * give the UI its failure codes and its contract identifier.
 */
using ProgressBoard.Application.Common;
using ProgressBoard.Core.Identity;
using ProgressBoard.Domain.Master;

namespace ProgressBoard.Application.Master;

public interface IUserStructureColorPreferenceService
{
    Task<ServiceResult<UserStructureColorPreferenceView>> PreviewAsync(
        QueryContext context,
        StructureColorTarget target,
        CancellationToken cancellationToken);

    Task<ServiceResult<UserStructureColorPreferenceView>> SaveAsync(
        CommandContext context,
        SaveStructureColorPreferenceRequest request,
        CancellationToken cancellationToken);

    Task<ServiceResult<UserStructureColorPreferenceView>> ResetAsync(
        CommandContext context,
        ResetStructureColorPreferenceRequest request,
        CancellationToken cancellationToken);
}

public interface IPmMasterColorApplicationService
{
    /// <summary>
    /// targetResourceIds is a read-only set, so the preview receives each resource id at most once.
    /// </summary>
    Task<ServiceResult<ProjectColorMigrationPreview>> PreviewAsync(
        QueryContext context,
        IReadOnlySet<ResourceId> targetResourceIds,
        CancellationToken cancellationToken);

    Task<ServiceResult<ProjectColorMigrationResult>> ApplyAsync(
        CommandContext context,
        ProjectColorMigrationRequest request,
        CancellationToken cancellationToken);
}

public interface IPmMasterSeedApplicationService
{
    Task<ServiceResult<PmMasterSeedPreviewView>> PreviewAsync(PmMasterSeedPreviewRequest request, CancellationToken cancellationToken);
    Task<ServiceResult<PmMasterSeedApplyResult>> ApplyAsync(PmMasterSeedApplyRequest request, CancellationToken cancellationToken);
}

public interface IStandardProjectTemplateApplicationService
{
    Task<ServiceResult<StandardProjectTemplatePreviewView>> PreviewAsync(StandardProjectTemplatePreviewRequest request, CancellationToken cancellationToken);
    Task<ServiceResult<StandardProjectTemplateApplyResult>> ApplyAsync(StandardProjectTemplateApplyRequest request, CancellationToken cancellationToken);
}

/// <summary>
/// None has value 0, so it is also the default of an unset field.
/// </summary>
public enum PmMasterUiFailureCode
{
    None,
    InvalidRequest,
    PermissionDenied,
    StalePreview,
    HierarchyLimitExceeded,
    ResponsibilityRequired,
    ParentMismatch,
    DuplicateReference,
    InactiveReference,
    UnknownPayload,
    InvalidDefaultScope,
    SeedIdentityConflict,
    ContentHashMismatch,
    PartialWritePrevented,
    Conflict,
    AuthorityUnavailable,
    Cancelled
}

/// <summary>
/// Current is a const, so each assembly that references it embeds the string when it is built and
/// sees a new value only after a rebuild.
/// </summary>
public static class PmMasterUiContractVersion
{
    public const string Current = "PM-MASTER-UI-CONTRACT-2026-08-22.2";
}
