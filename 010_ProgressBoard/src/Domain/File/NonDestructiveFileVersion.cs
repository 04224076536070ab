/*
 * One file version, immutable and validated in its constructor, which throws ArgumentException on
 * any broken rule. ValidateDisplayName supplies the canonical name used to compare names within a
 * folder. ProjectFolderNode reuses it, so file and folder names fold the same way.
 */
using System.Text;
using ProgressBoard.Core.Identity;
using ProgressBoard.Domain.Common;

namespace ProgressBoard.Domain.File;

/// <summary>
/// One staged or published version of a project file. A new version never overwrites an older
/// one; the constructor refuses a version that breaks its rules.
/// </summary>
public sealed class NonDestructiveFileVersion
{
    public NonDestructiveFileVersion(TenantId tenantId, ResourceId projectId, ResourceId folderNodeId, ResourceId fileId, ResourceId versionId, long versionNumber, string displayName, ResourceId blobObjectId, string blobSha256, long sizeBytes, string mediaType, ProjectFileVersionState state, EntityVersion version, string scannerCode, long scannerVersion, DateTimeOffset scannedAtUtc, FileContentClassification classification, string classificationFingerprint, long ingressPolicyVersion, string ingressPolicyFingerprint)
    {
        // The name is checked first, so a bad name throws "display name" before the other checks
        // can throw "file version".
        CanonicalName = ValidateDisplayName(displayName);
        // Rules: versionNumber and Version are at least 1, and sizeBytes must be above 0, so an
        // empty file is refused. scannerVersion may be 0, but ingressPolicyVersion must be at
        // least 1, and both hashes must pass Hex.
        if (tenantId.IsNone || projectId.IsNone || folderNodeId.IsNone || fileId.IsNone || versionId.IsNone || blobObjectId.IsNone ||
            versionNumber < 1 || sizeBytes <= 0 || version.Value < 1 || string.IsNullOrWhiteSpace(mediaType) || string.IsNullOrWhiteSpace(scannerCode) ||
            scannerVersion < 0 || ingressPolicyVersion < 1 || !Hex(blobSha256) || !Hex(classificationFingerprint) || string.IsNullOrWhiteSpace(ingressPolicyFingerprint))
            throw new ArgumentException("file version");
        TenantId = tenantId; ProjectId = projectId; FolderNodeId = folderNodeId; FileId = fileId; VersionId = versionId;
        // DisplayName keeps its case and is only trimmed and NFC-normalized; CanonicalName holds
        // the folded form.
        VersionNumber = versionNumber; DisplayName = displayName.Trim().Normalize(NormalizationForm.FormC); BlobObjectId = blobObjectId;
        BlobSha256 = blobSha256; SizeBytes = sizeBytes; MediaType = mediaType; State = state; Version = version; ScannerCode = scannerCode;
        ScannerVersion = scannerVersion; ScannedAtUtc = scannedAtUtc; Classification = classification; ClassificationFingerprint = classificationFingerprint;
        IngressPolicyVersion = ingressPolicyVersion; IngressPolicyFingerprint = ingressPolicyFingerprint;
    }
    public TenantId TenantId { get; }
    public ResourceId ProjectId { get; }
    public ResourceId FolderNodeId { get; }
    public ResourceId FileId { get; }
    public ResourceId VersionId { get; }
    public long VersionNumber { get; }
    public string DisplayName { get; }
    public string CanonicalName { get; }
    public ResourceId BlobObjectId { get; }
    public string BlobSha256 { get; }
    public long SizeBytes { get; }
    public string MediaType { get; }
    public ProjectFileVersionState State { get; }
    public EntityVersion Version { get; }
    public string ScannerCode { get; }
    public long ScannerVersion { get; }
    public DateTimeOffset ScannedAtUtc { get; }
    public FileContentClassification Classification { get; }
    public string ClassificationFingerprint { get; }
    public long IngressPolicyVersion { get; }
    public string IngressPolicyFingerprint { get; }

    /// <summary>
    /// Returns the canonical name that two names in one folder may not share: trimmed, NFKC and
    /// upper case, as file names compare on Windows. Empty, dot-only and over-long names, path
    /// separators and characters a file name cannot hold throw.
    /// </summary>
    public static string ValidateDisplayName(string? displayName)
    {
        var name = (displayName ?? "").Trim().Normalize(NormalizationForm.FormC);
        // Length is counted in UTF-16 characters after NFC, up to 255. Names such as "." or "..",
        // and names ending in a dot such as "report.", throw.
        if (name.Length == 0 || name.Length > 255 || name.Trim('.').Length == 0 || name.EndsWith('.') ||
            name.Any(c => char.IsControl(c) || c is '/' or '\\' or ':' or '*' or '?' or '"' or '<' or '>' or '|'))
            throw new ArgumentException("display name");
        // Example: full-width "ａｂｃ.pdf" passes the checks and folds to "ABC.PDF", the same
        // canonical name as "abc.pdf".
        return name.Normalize(NormalizationForm.FormKC).ToUpperInvariant();
    }

    /// <summary>
    /// Exactly 64 characters of digits or upper-case A to F; a lower-case hex string fails.
    /// </summary>
    private static bool Hex(string? x) => x?.Length == 64 && x.All(c => char.IsDigit(c) || c is >= 'A' and <= 'F');
}
