/*
 * Declares the hierarchy limit contract: what kinds of resources are counted, what kinds of
 * mutations are applied, and what failures can result. The interface reads a count snapshot for a
 * tenant, project and optional parent major. It then applies a mutation that carries an expected
 * entity version and an operation id.
 */
using ProgressBoard.Domain.Common;

namespace ProgressBoard.Domain.Master;

public enum HierarchyResourceKind
{
    Major,
    Middle,
    Small,
    CatalogDefinition,
}

public enum HierarchyMutationKind
{
    Read,
    Create,
    Restore,
    Archive,
    Update,
}

public enum HierarchyLimitFailureCode
{
    None,
    InvalidCount,
    Conflict,
    HierarchyLimitExceeded,
}

public interface IHierarchyLimitAuthority
{
    Task<HierarchyCountSnapshot> ReadForUpdateAsync(
        Guid tenantId,
        Guid projectId,
        Guid? parentMajorId,
        HierarchyResourceKind resourceKind,
        CancellationToken cancellationToken);

    /// <summary>
    /// Takes no resource kind, only the mutation kind, so the decision is keyed by tenant, project
    /// and parent alone.
    /// </summary>
    Task<HierarchyLimitDecision> ApplyAsync(
        Guid tenantId,
        Guid projectId,
        Guid? parentMajorId,
        HierarchyMutationKind mutation,
        EntityVersion expectedVersion,
        OperationId operationId,
        CancellationToken cancellationToken);
}
