/*
 * Defines the shapes trust data takes. Two public raw snapshots each hold canonical content bytes,
 * a declared hash and a root signature. Internal parsed records hold a keyset and its signing
 * keys.
 */
using System;
using System.Collections.Immutable;

namespace ProgressBoard.Domain.Markdown;

/// <summary>
/// Record equality compares ReadOnlyMemory by buffer and range, not by byte content, so equal bytes
/// held in separate arrays compare unequal.
/// </summary>
public sealed record RawTrustedKeysetSnapshot(
	ReadOnlyMemory<byte> CanonicalContentJcsUtf8,
	string DeclaredContentHash,
	string RootSignatureAlgorithmId,
	string RootSignatureBase64Url);

public sealed record RawRevocationSnapshot(
	ReadOnlyMemory<byte> CanonicalContentJcsUtf8,
	string DeclaredContentHash,
	string RootSignatureAlgorithmId,
	string RootSignatureBase64Url);

internal sealed record ParsedTrustedSigningKey(
	string AlgorithmId,
	string KeyId,
	ulong KeyVersion,
	string PublicKeySpkiBase64Url,
	DateTimeOffset? RevokedAtUtc,
	string SpkiHash,
	DateTimeOffset ValidFromUtc,
	DateTimeOffset ValidUntilUtc);

internal sealed record ParsedTrustedKeysetContent(
	DateTimeOffset ExpiresAtUtc,
	DateTimeOffset IssuedAtUtc,
	ulong KeysetVersion,
	string RootKeyId,
	ImmutableArray<ParsedTrustedSigningKey> SigningKeys,
	uint TrustRootVersion);
