/*
 * Bundles the tenant, source fingerprint, entity type, key and version that identify a legacy
 * entity.
 */
using ProgressBoard.Domain.Common;

namespace ProgressBoard.Domain.Migration;
public sealed record LegacyEntityIdentity(string TenantId,string SourceProjectFingerprint,LegacyEntityType EntityType,string LegacyEntityKey,EntityVersion EntityVersion);
