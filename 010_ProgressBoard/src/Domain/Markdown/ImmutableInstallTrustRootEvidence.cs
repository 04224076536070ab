/*
 * Carries five root-key values as read-only properties, set once by a private constructor, so no
 * code outside the class can build or change an instance.
 * PinnedMarkdownTrustRoot.FromImmutableInstallEvidence copies each value into the public type.
 */
namespace ProgressBoard.Domain.Markdown;

internal sealed class ImmutableInstallTrustRootEvidence
{
	private ImmutableInstallTrustRootEvidence(
		uint trustRootVersion,
		string rootKeyId,
		string signatureAlgorithmId,
		string rootPublicKeySpkiBase64Url,
		string rootPublicKeySpkiSha256)
	{
		this.TrustRootVersion = trustRootVersion;
		this.RootKeyId = rootKeyId;
		this.SignatureAlgorithmId = signatureAlgorithmId;
		this.RootPublicKeySpkiBase64Url = rootPublicKeySpkiBase64Url;
		this.RootPublicKeySpkiSha256 = rootPublicKeySpkiSha256;
	}

	internal uint TrustRootVersion { get; }

	internal string RootKeyId { get; }

	internal string SignatureAlgorithmId { get; }

	internal string RootPublicKeySpkiBase64Url { get; }

	internal string RootPublicKeySpkiSha256 { get; }
}
