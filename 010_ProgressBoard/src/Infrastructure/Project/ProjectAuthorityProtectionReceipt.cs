/*
 * Immutable record of how a tenant's scoped store is protected: purpose, algorithm, versions,
 * validity window, per-file encryption flags, access and key flags, plaintext-fallback flag, and a
 * fingerprint.
 */
using ProgressBoard.Core.Identity;

namespace ProgressBoard.Infrastructure.Project;

public sealed record ProjectAuthorityProtectionReceipt(
    string SchemaVersion, TenantId TenantId, ResourceId ScopeId, string Purpose, string Algorithm,
    string ProtectionVersion, string KeyVersion, string PolicyVersion, DateTimeOffset IssuedAtUtc, DateTimeOffset ExpiresAtUtc,
    bool MainEncrypted, bool WalEncrypted, bool JournalEncrypted, bool TempEncrypted, bool BackupEncrypted,
    bool AclRestricted, bool KeySeparated, bool PlaintextFallbackUsed, string Fingerprint);
