using System.Security.Cryptography;
using ProgressBoard.Application.File;
using ProgressBoard.Core.Identity;
using ProgressBoard.Core.Session;
using ProgressBoard.Domain.Common;
using ProgressBoard.Domain.File;

namespace Suite.Tests.P010_ProgressBoard.Application;

public class ProjectFileLifecycleTests
{
    // The file use cases take their verifiers and stores from the caller; nothing in the desktop
    // program builds them, so this in-memory ledger stands in for the host's stores.
    sealed class Ledger : ICapabilityAuthorizer, IStageFileAuthorityVerifier, IFilePublicationAuthorityVerifier, IFileEditLeaseAuthorityVerifier,
        ITrashRestoreAuthorityVerifier, IFileVersionIdAllocator, IStageProjectFileAtomicRepository, IProjectFilePublicationAtomicRepository,
        IProjectFileEditLeaseAtomicStore, ITrashRecordReservationStore, IHiddenTrashAtomicRepository, IHiddenTrashProjectionReader
    {
        public DateTimeOffset Now = new(2026, 6, 1, 9, 0, 0, TimeSpan.Zero);
        public readonly Dictionary<ResourceId, NonDestructiveFileVersion> Versions = [];
        public readonly Dictionary<ResourceId, HiddenTrashRecord> Trash = [];
        public (ResourceId Version, ResourceId Blob)? Published;
        public AuthorizationDecision Authorize(ActiveSession s, ResourceKey r, string code) => AuthorizationDecision.Allow;
        public bool Verify(BlobStagingReceipt r, TenantId t, ResourceId p, DateTimeOffset now) => r.ExpiresAtUtc > now;
        public bool Verify(FileIngressPolicyReceipt r, TenantId t, DateTimeOffset now) => r.ExpiresAtUtc > now;
        public bool Verify(WritableFolderReceipt r, TenantId t, ResourceId p, DateTimeOffset now) => r.ExpiresAtUtc > now;
        public bool Verify(ExistingFileAuthorityReceipt r, TenantId t, ResourceId p, DateTimeOffset now) => r.ExpiresAtUtc > now;
        public bool Verify(FilePublicationAuthorityReceipt r, TenantId t, ResourceId p, DateTimeOffset now) => r.ExpiresAtUtc > now;
        public bool Verify(StagedFileVersionAuthorityReceipt r, TenantId t, ResourceId p, DateTimeOffset now) => r.ExpiresAtUtc > now;
        public bool Verify(FileEditAuthorityReceipt r, TenantId t, ResourceId p, DateTimeOffset now) => r.ExpiresAtUtc > now;
        public bool Verify(FileEditFolderAuthorityReceipt r, TenantId t, ResourceId p, DateTimeOffset now) => r.ExpiresAtUtc > now;
        public bool Verify(FileEditLeasePolicyReceipt r, TenantId t, DateTimeOffset now) => r.ExpiresAtUtc > now;
        public bool Verify(FileEditLeaseAuthorityReceipt r, TenantId t, ResourceId p, ResourceId f, DateTimeOffset now) => r.ReceiptExpiresAtUtc > now;
        public bool Verify(TrashItemAuthorityReceipt r, TenantId t, ResourceId p, DateTimeOffset now) => r.ExpiresAtUtc > now;
        public bool Verify(TrashParentAuthorityReceipt r, TenantId t, ResourceId p, DateTimeOffset now) => r.ExpiresAtUtc > now;
        public bool Verify(TrashRestorePolicyReceipt r, TenantId t, DateTimeOffset now) => r.ExpiresAtUtc > now;
        public bool Verify(HiddenTrashRecordAuthorityReceipt r, TenantId t, ResourceId p, ResourceId i, DateTimeOffset now) => r.ExpiresAtUtc > now;
        public Task<FileVersionReservation> ReserveAsync(FileVersionReservationKey k, ResourceId file, long number, CancellationToken ct)
            => Task.FromResult(new FileVersionReservation(FileVersionReservationOutcome.Committed, file.IsNone ? new(Guid.NewGuid()) : file, new(Guid.NewGuid()), number, k.IntentFingerprint));
        public Task<StageFileStoreReceipt> StageAsync(FileVersionReservationKey k, NonDestructiveFileVersion v, ExistingFileAuthorityReceipt? e, CancellationToken ct)
        {
            Versions[v.VersionId] = v;
            return Task.FromResult(new StageFileStoreReceipt(StageFileStoreOutcome.Committed, v.FileId, v.VersionId, v.VersionNumber, v.Version, v.State, v.CanonicalName,
                v.BlobObjectId, v.BlobSha256, e?.CurrentPublishedVersionId, e?.CurrentPublishedBlobId, k.OperationId, k.IntentFingerprint, 1, 1, v.ScannerCode,
                v.ScannerVersion, v.ScannedAtUtc, v.Classification, v.ClassificationFingerprint, v.IngressPolicyVersion, v.IngressPolicyFingerprint));
        }
        public Task<PublishFileStoreReceipt> PublishAsync(string key, string intent, ProjectFilePublication p, CancellationToken ct)
        {
            Published = (p.StagedVersionId, p.BlobObjectId);
            return Task.FromResult(new PublishFileStoreReceipt(PublishFileStoreOutcome.Committed, p.TenantId, p.ProjectId, p.FileId, p.StagedVersionId, p.BlobObjectId,
                p.PreviousPublishedVersionId, p.PreviousPublishedBlobId, p.ExpectedFileVersion, new(p.ExpectedFileVersion.Value + 1), ProjectFileVersionState.Published,
                p.OperationId, intent, 1, 1, p.ExpectedTotalVersionCount, p.ExpectedTotalVersionCount, p.ExpectedTotalVersionCount, p.ExpectedPublishedHistoryCount,
                p.ExpectedPublishedHistoryCount + 1, 1));
        }
        public Task<FileEditLeaseStoreReceipt> ExecuteAsync(string key, string intent, ManageProjectFileEditLeaseRequest q, DateTimeOffset now, TimeSpan duration, CancellationToken ct)
            => Task.FromResult(new FileEditLeaseStoreReceipt(FileEditLeaseStoreOutcome.Committed, q.Command, q.Session.Tenant, q.ProjectScope.Project, q.FileReceipt.FileId,
                new(Guid.NewGuid()), q.Session.User, q.FileReceipt.FileVersion, q.FileReceipt.PublishedVersionId, now, now + duration, FileEditLeasePriorState.NoPriorLease,
                null, null, ProjectFileEditLeaseState.Active, new(0), new(1), q.OperationId, intent, 1, 1, 0, 0, 0));
        public Task<TrashRecordReservation> ReserveAsync(TrashRecordReservationKey k, TimeSpan retention, CancellationToken ct)
            => Task.FromResult(new TrashRecordReservation(TrashRecordReservationOutcome.Committed, new(Guid.NewGuid()), Now, Now + retention, k.IntentFingerprint));
        public Task<TrashRestoreStoreReceipt> ExecuteAsync(string key, string intent, TrashRestoreProjectItemRequest q, HiddenTrashRecord? n, CancellationToken ct)
        {
            var trash = q.Command == TrashRestoreCommand.Trash;
            var a = q.TrashRecordReceipt;
            if (trash) Trash[n!.TrashRecordId] = n; else Trash.Remove(a.TrashRecordId);
            return Task.FromResult(new TrashRestoreStoreReceipt(TrashRestoreStoreOutcome.Committed, q.Command, q.Session.Tenant, q.ProjectScope.Project,
                n?.TrashRecordId ?? a.TrashRecordId, q.ItemReceipt.ItemId, q.ItemReceipt.State, trash ? ProjectTrashState.Trashed : ProjectTrashState.Active,
                q.ItemReceipt.Version, new(q.ItemReceipt.Version.Value + 1), n?.RecordVersion ?? new(a.RecordVersion.Value + 1), n?.OriginalParentId ?? a.OriginalParentId,
                n?.OriginalDisplayName ?? a.OriginalDisplayName, n?.OriginalCanonicalName ?? a.OriginalCanonicalName, n?.FileVersionCount ?? a.FileVersionCount,
                n?.BlobReferenceCount ?? a.BlobReferenceCount, trash ? n!.CurrentPublishedVersionId : a.CurrentPublishedVersionId,
                trash ? n!.CurrentPublishedBlobId : a.CurrentPublishedBlobId, trash ? 0 : 1, trash ? 1 : 0, 0, 0, 1, q.OperationId, intent));
        }
        public Task<IReadOnlyList<HiddenTrashQueryItem>> ReadNormalAsync(TenantId t, ResourceId p, UserId u, CancellationToken ct) => throw new NotSupportedException();
        public Task<IReadOnlyList<HiddenTrashQueryItem>> ReadTrashAsync(TenantId t, ResourceId p, UserId u, CancellationToken ct)
            => Task.FromResult<IReadOnlyList<HiddenTrashQueryItem>>(Trash.Values.Select(x => new HiddenTrashQueryItem(x.TrashRecordId, x.ItemId, x.Kind,
                x.OriginalDisplayName, x.TrashedAtUtc, x.RetentionUntilUtc, x.LegalHold)).ToList());
    }

    [Fact]
    public async Task AFileVersionIsStagedPublishedLeasedTrashedAndRestored()
    {
        var l = new Ledger();
        var (tenant, project, folder) = (new TenantId(Guid.NewGuid()), new ResourceId(Guid.NewGuid()), new ResourceId(Guid.NewGuid()));
        var session = new ActiveSession(tenant, new UserId(Guid.NewGuid()), default, l.Now, SessionState.Active);
        var scope = new ResourceKey(tenant, project, project);
        var until = l.Now.AddHours(1);
        var sha = Convert.ToHexString(SHA256.HashData("平面図"u8));
        const string pdf = "application/pdf";

        var blob = new BlobStagingReceipt(tenant, project, new(Guid.NewGuid()), new(1), sha, 2048, pdf, pdf, BlobScanState.Clean, false, "AV-SCAN", 3,
            l.Now.AddMinutes(-1), FileContentClassification.Internal, sha, until, "blob");
        var ingress = new FileIngressPolicyReceipt(tenant, 1, sha, 10_000, [pdf], [pdf], [FileContentClassification.Internal], until);
        var writable = new WritableFolderReceipt(tenant, project, folder, new(1), ProgressBoard.Domain.Folder.ProjectFolderNodeKind.Major, "folder", true, true, until);
        var stage = new StageProjectFileVersionService(l, l, l, l, () => l.Now);
        var staged = Assert.IsType<StageProjectFileVersionReady>(await stage.ExecuteAsync(new(session, scope, new("stage-1"), " 平面図.pdf", blob, ingress, writable, null), default));
        Assert.Equal((1L, ProjectFileVersionState.Staged, "平面図.pdf"), (staged.VersionNumber, staged.State, staged.DisplayName));
        // A blob that the scanner has not cleared is never staged.
        Assert.IsType<StageProjectFileVersionInvalid>(await stage.ExecuteAsync(new(session, scope, new("stage-2"), "平面図.pdf", blob with { ScanState = BlobScanState.Pending }, ingress, writable, null), default));

        var v = l.Versions[staged.VersionId];
        var file = new FilePublicationAuthorityReceipt(tenant, project, folder, v.FileId, new(1), null, null, 1, 0, true, true, true, true, "file", until);
        var stagedReceipt = new StagedFileVersionAuthorityReceipt(tenant, project, folder, v.FileId, v.VersionId, v.VersionNumber, v.Version, v.State, v.BlobObjectId,
            v.BlobSha256, v.SizeBytes, v.MediaType, pdf, BlobScanState.Clean, false, v.ScannerCode, v.ScannerVersion, v.ScannedAtUtc, v.Classification,
            v.ClassificationFingerprint, v.IngressPolicyVersion, v.IngressPolicyFingerprint, until, "staged", until);
        var published = Assert.IsType<PublishProjectFileVersionReady>(await new PublishProjectFileVersionService(l, l, l, () => l.Now)
            .ExecuteAsync(new(session, scope, new("publish-1"), file, stagedReceipt), default));
        Assert.Equal((v.VersionId, 2L), (published.PublishedVersionId, published.FileVersion.Value));
        Assert.Equal((v.VersionId, v.BlobObjectId), l.Published);

        var lease = Assert.IsType<ManageProjectFileEditLeaseReady>(await new ManageProjectFileEditLeaseService(l, l, l, () => l.Now).ExecuteAsync(new(session, scope,
            new("lease-1"), FileEditLeaseCommand.Acquire, new(tenant, project, folder, v.FileId, published.FileVersion, v.VersionId, "edit", true, true, until),
            new(tenant, project, folder, new(1), "folder", true, true, until), new(tenant, 1, "lease", TimeSpan.FromMinutes(30), until), null!), default));
        Assert.Equal((ProjectFileEditLeaseState.Active, l.Now.AddMinutes(30)), (lease.State, lease.ExpiresAtUtc));

        var trashService = new TrashRestoreProjectItemService(l, l, l, l, l, () => l.Now);
        var item = new TrashItemAuthorityReceipt(tenant, project, v.FileId, TrashItemKind.File, folder, new(2), "item", true, true, ProjectTrashState.Active,
            v.DisplayName, v.CanonicalName, 0, 0, 1, 1, v.VersionId, v.BlobObjectId, until);
        var parent = new TrashParentAuthorityReceipt(tenant, project, folder, new(1), "parent", true, true, true, v.CanonicalName, true, until);
        var retention = new TrashRestorePolicyReceipt(tenant, 1, "trash", TimeSpan.FromDays(61), false, false, until);
        var trashed = Assert.IsType<TrashRestoreProjectItemReady>(await trashService.ExecuteAsync(new(session, scope, new("trash-1"), TrashRestoreCommand.Trash,
            item, parent, retention, null!), default));
        Assert.Equal(ProjectTrashState.Trashed, trashed.State);
        Assert.Equal("平面図.pdf", Assert.Single(await trashService.QueryTrashAsync(session, scope, default)).DisplayName);

        var r = l.Trash[trashed.TrashRecordId];
        var record = new HiddenTrashRecordAuthorityReceipt(tenant, project, r.TrashRecordId, r.ItemId, r.Kind, r.OriginalParentId, r.OriginalDisplayName,
            r.OriginalCanonicalName, r.TrashedByUserId, r.TrashedAtUtc, r.RetentionUntilUtc, r.LegalHold, r.RecordVersion, ProjectTrashState.Trashed, "record",
            r.FileVersionCount, r.BlobReferenceCount, r.CurrentPublishedVersionId, r.CurrentPublishedBlobId, until);
        var restore = new TrashRestoreProjectItemRequest(session, scope, new("restore-1"), TrashRestoreCommand.Restore,
            item with { State = ProjectTrashState.Trashed, Version = new(3) }, parent, retention, record);
        // The original name must still be free under the original folder.
        Assert.IsType<TrashRestoreProjectItemInvalid>(await trashService.ExecuteAsync(restore with { ParentReceipt = parent with { CanonicalNameAvailable = false } }, default));
        Assert.Equal(ProjectTrashState.Active, Assert.IsType<TrashRestoreProjectItemReady>(await trashService.ExecuteAsync(restore, default)).State);
        Assert.Empty(await trashService.QueryTrashAsync(session, scope, default));
    }
}
