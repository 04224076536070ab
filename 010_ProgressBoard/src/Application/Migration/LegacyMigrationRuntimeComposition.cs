/*
 * Declares the data shapes for composing the legacy migration runtime: a protection receipt for a
 * project's migration data with its issue and expiry times, a bundle of five commit and status
 * store ports, and a result hierarchy whose not-ready case carries a code and a message meant for
 * display.
 */
using ProgressBoard.Core.Identity;
using ProgressBoard.Domain.Common;
using System;
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text.Json;
namespace ProgressBoard.Application.Migration 
{
public sealed record LegacyMigrationProtectionReceipt(string SchemaVersion, TenantId TenantId,ResourceId ProjectId,string Purpose,string Algorithm,string ProtectionVersion,string KeyVersion,string PolicyVersion,DateTimeOffset IssuedAtUtc,DateTimeOffset ExpiresAtUtc,bool AtRestEncrypted,bool WalEncrypted,bool TempEncrypted,bool AclRestricted,bool KeySeparated,bool BackupEncrypted,string ReceiptFingerprint);
public sealed record LegacyMigrationRuntimeStorePorts(ILegacyMigrationAtomicCommitStore AtomicCommit,ILegacyHierarchyAtomicCommitStore HierarchyCommit,ILegacyMigrationCommitStatusReader CommitStatus,ILegacyHierarchyCommitStatusReader HierarchyStatus,ILegacyMigrationTargetAuthorityReader TargetAuthority);
/// <summary>
/// The protected constructor means only derived result types, such as the not-ready case, can be
/// created.
/// </summary>
public abstract class LegacyMigrationRuntimeCompositionResult{ protected LegacyMigrationRuntimeCompositionResult(){} }
public sealed class LegacyMigrationRuntimeNotReady:LegacyMigrationRuntimeCompositionResult{ public LegacyMigrationRuntimeNotReady(string code,string safeMessage){Code=code;SafeMessage=safeMessage;} public string Code{get;} public string SafeMessage{get;} }
}
