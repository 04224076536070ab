/*
 * Builds a guide record that carries image bytes only after the asset passes the signature,
 * classification, type, size, leading-byte and hash checks; otherwise it falls back to a text-only
 * guide. FromVerifiedAsset runs the checks and hands any failure to TextAlternativeOnly, so both
 * paths require a non-blank text alternative. The private constructor keeps callers from pairing
 * SignedImageAndText presentation with bytes that were not checked.
 */
using System.Security.Cryptography;

namespace ProgressBoard.Application.NotebookLm;

public sealed record SignedNotebookLmGuide
{
    /// <summary>
    /// 2 * 1024 * 1024 = 2,097,152 bytes; an asset of exactly that size still passes, and one byte
    /// more falls back to text.
    /// </summary>
    public const int MaximumAssetBytes = 2 * 1024 * 1024;
    /// <summary>
    /// Case-insensitive, so "IMAGE/PNG" is accepted here, matching the case-insensitive comparisons
    /// in HasExpectedImageSignature.
    /// </summary>
    public static readonly IReadOnlySet<string> AllowedImageMimeTypes =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "image/png", "image/jpeg", "image/webp" };

    private SignedNotebookLmGuide(
        string guideAssetId,
        string guideAssetVersion,
        string contentHash,
        string mimeType,
        string signature,
        string signingKeyVersion,
        string textAlternative,
        NotebookLmGuidePresentation presentation,
        bool signatureVerified,
        NotebookLmGuideAssetClassification classification,
        ReadOnlyMemory<byte>? verifiedAssetBytes)
    {
        GuideAssetId = guideAssetId;
        GuideAssetVersion = guideAssetVersion;
        ContentHash = contentHash;
        MimeType = mimeType;
        Signature = signature;
        SigningKeyVersion = signingKeyVersion;
        TextAlternative = textAlternative;
        Presentation = presentation;
        SignatureVerified = signatureVerified;
        Classification = classification;
        VerifiedAssetBytes = verifiedAssetBytes;
    }

    public string GuideAssetId { get; }
    public string GuideAssetVersion { get; }
    public string ContentHash { get; }
    public string MimeType { get; }
    public string Signature { get; }
    public string SigningKeyVersion { get; }
    public string TextAlternative { get; }
    public NotebookLmGuidePresentation Presentation { get; }
    public bool SignatureVerified { get; }
    public NotebookLmGuideAssetClassification Classification { get; }
    public ReadOnlyMemory<byte>? VerifiedAssetBytes { get; }

    public static SignedNotebookLmGuide FromVerifiedAsset(
        string guideAssetId,
        string guideAssetVersion,
        string expectedContentHash,
        string mimeType,
        string signature,
        string signingKeyVersion,
        string textAlternative,
        bool signatureVerified,
        NotebookLmGuideAssetClassification classification,
        ReadOnlyMemory<byte> assetBytes)
    {
        // Checked before hashing, so a blank alternative throws even when the image would render,
        // because the text is every guide's fallback.
        ArgumentException.ThrowIfNullOrWhiteSpace(textAlternative);
        // The hex digest is uppercase; the comparison below ignores case, so a lowercase expected
        // hash still matches.
        var actualHash = Convert.ToHexString(SHA256.HashData(assetBytes.Span));
        // Any single failed condition, such as an empty asset or a PNG type over JPEG bytes,
        // yields the text-only guide rather than an exception.
        var canRenderImage = signatureVerified
            && classification == NotebookLmGuideAssetClassification.BrilevioPublicHelpAsset
            && AllowedImageMimeTypes.Contains(mimeType)
            && assetBytes.Length is > 0 and <= MaximumAssetBytes
            && HasExpectedImageSignature(mimeType, assetBytes.Span)
            && string.Equals(actualHash, expectedContentHash, StringComparison.OrdinalIgnoreCase);

        return canRenderImage
            ? new SignedNotebookLmGuide(guideAssetId, guideAssetVersion, expectedContentHash, mimeType, signature, signingKeyVersion, textAlternative, NotebookLmGuidePresentation.SignedImageAndText, true, classification, assetBytes)
            : TextAlternativeOnly(guideAssetId, guideAssetVersion, expectedContentHash, mimeType, signingKeyVersion, textAlternative, classification);
    }

    public static SignedNotebookLmGuide TextAlternativeOnly(
        string guideAssetId,
        string guideAssetVersion,
        string contentHash,
        string mimeType,
        string signingKeyVersion,
        string textAlternative,
        NotebookLmGuideAssetClassification classification)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(textAlternative);
        // Blanks the signature, drops the bytes and marks the guide unverified, but keeps the
        // given content hash and mime type.
        return new SignedNotebookLmGuide(guideAssetId, guideAssetVersion, contentHash, mimeType, string.Empty, signingKeyVersion, textAlternative, NotebookLmGuidePresentation.TextAlternativeOnly, false, classification, null);
    }

    /// <summary>
    /// Compares only leading bytes against each format's fixed signature, checking length first so
    /// short spans return false instead of slicing out of range; an unknown mime type returns
    /// false.
    /// </summary>
    private static bool HasExpectedImageSignature(string mimeType, ReadOnlySpan<byte> bytes)
    {
        if (mimeType.Equals("image/png", StringComparison.OrdinalIgnoreCase))
        {
            return bytes.Length >= 8 && bytes[..8].SequenceEqual<byte>([0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]);
        }
        if (mimeType.Equals("image/jpeg", StringComparison.OrdinalIgnoreCase))
        {
            return bytes.Length >= 3 && bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[2] == 0xFF;
        }
        // WebP needs at least 12 bytes, with tags at bytes 0–3 and 8–11; bytes 4–7 are not
        // compared.
        return mimeType.Equals("image/webp", StringComparison.OrdinalIgnoreCase)
            && bytes.Length >= 12
            && bytes[..4].SequenceEqual("RIFF"u8)
            && bytes[8..12].SequenceEqual("WEBP"u8);
    }
}
