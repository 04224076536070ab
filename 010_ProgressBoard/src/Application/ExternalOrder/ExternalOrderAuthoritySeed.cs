/*
 * Immutable seed data for one external order: tenant, project, order, version and supplier
 * candidates.
 */
using ProgressBoard.Core.Identity;
using ProgressBoard.Domain.Common;
namespace ProgressBoard.Application.ExternalOrder;
public sealed record ExternalOrderAuthoritySeed(TenantId TenantId,ResourceId ProjectId,ExternalOrderId OrderId,EntityVersion Version,IReadOnlyList<ExternalSupplierCandidate> Suppliers);
