/*
 * Positional records describing a package content manifest, its dependencies and media files, and
 * a timed approval request that names a target and a manifest hash.
 */
using System;
using System.Collections.Generic;

namespace ProgressBoard.Domain.Markdown;

/// <summary>
/// The version bounds are unsigned, and nothing here checks that the minimum is at most the
/// maximum.
/// </summary>
public sealed record PackageDependency(
    string ContentManifestHash,
    string PackageId,
    ulong RequiredMaxVersion,
    ulong RequiredMinVersion);
public sealed record PackageMediaPayload(long ByteLength, string ContentHash, string MediaType, string Path);
public sealed record PackageTarget(string TargetId, PackageTargetKind TargetKind);
/// <summary>
/// Record equality compares these lists by reference, not by their contents.
/// </summary>
public sealed record PackageContentManifest(
    IReadOnlyList<PackageDependency> Dependencies,
    string MaximumAppVersion,
    IReadOnlyList<PackageMediaPayload> MediaPayloads,
    string MinimumAppVersion,
    string PackageId,
    string PackageType,
    ulong PackageVersion,
    IReadOnlyList<string> RequiredCapabilities,
    ulong RequiredMigrationVersion,
    ulong SchemaVersion);
/// <summary>
/// The timestamps keep their own offset, and nothing here forces them to UTC.
/// </summary>
public sealed record PackageApprovalRequest(
    string ContentManifestHash,
    DateTimeOffset ExpiresAtUtc,
    string PackageId,
    ulong PackageVersion,
    ulong ProposedPublishedSequence,
    DateTimeOffset RequestedAtUtc,
    string RequesterUserId,
    ulong SchemaVersion,
    PackageTarget Target);
