/*
 * Gives public read access to the pinned root-key values but keeps creation internal. The private
 * constructor is reached only through FromImmutableInstallEvidence, which copies all five values
 * from the internal evidence object.
 */
namespace ProgressBoard.Domain.Markdown;

public sealed class PinnedMarkdownTrustRoot
{
	private PinnedMarkdownTrustRoot(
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

	public uint TrustRootVersion { get; }

	public string RootKeyId { get; }

	public string SignatureAlgorithmId { get; }

	public string RootPublicKeySpkiBase64Url { get; }

	public string RootPublicKeySpkiSha256 { get; }

	/// <summary>
	/// The copied values are not checked. A null evidence throws NullReferenceException when its
	/// first property is read.
	/// </summary>
	internal static PinnedMarkdownTrustRoot FromImmutableInstallEvidence(ImmutableInstallTrustRootEvidence evidence)
	{
		return new PinnedMarkdownTrustRoot(
			evidence.TrustRootVersion,
			evidence.RootKeyId,
			evidence.SignatureAlgorithmId,
			evidence.RootPublicKeySpkiBase64Url,
			evidence.RootPublicKeySpkiSha256);
	}
}
