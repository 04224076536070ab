using System.Security.Cryptography;
using System.Text;
using ProgressBoard.Application.Common;
using ProgressBoard.Application.NotebookLm;
using ProgressBoard.Core.Identity;
using ProgressBoard.Core.Session;
using ProgressBoard.Domain.Common;

namespace Suite.Tests.P010_ProgressBoard.Application;

public class NotebookLmWorkflowTests
{
    sealed class AllowAll : ICapabilityAuthorizer
    {
        public AuthorizationDecision Authorize(ActiveSession session, ResourceKey resource, string capabilityCode) => AuthorizationDecision.Allow;
    }

    // The caller hands the publisher in; this one keeps what it is given in a temp folder.
    sealed class FolderPublisher(string folder) : INotebookLmImportedResultPublisher
    {
        public Task<ServiceResult<UnitValue>> PublishAsync(CommandContext context, string displayName, ReadOnlyMemory<byte> bytes, string sha256, CancellationToken ct)
        {
            File.WriteAllBytes(Path.Combine(folder, displayName), bytes.ToArray());
            return Task.FromResult<ServiceResult<UnitValue>>(new ServiceSucceeded<UnitValue>(UnitValue.Value, new EntityVersion(1)));
        }
    }

    // Throws on its first call, as a transport error would, then publishes.
    sealed class FailOncePublisher : INotebookLmImportedResultPublisher
    {
        int calls;
        public Task<ServiceResult<UnitValue>> PublishAsync(CommandContext context, string displayName, ReadOnlyMemory<byte> bytes, string sha256, CancellationToken ct)
            => ++calls == 1 ? throw new HttpRequestException("down") : Task.FromResult<ServiceResult<UnitValue>>(new ServiceSucceeded<UnitValue>(UnitValue.Value, new EntityVersion(1)));
    }

    [Fact]
    public async Task ImportAfterAPublisherError_IsNotHeldInFlight_AndARetryOfTheDoneImportGetsItsSuccess()
    {
        var tenant = new TenantId(Guid.NewGuid());
        var project = new ResourceId(Guid.NewGuid());
        var source = new NotebookLmSourcePreviewItem(new ResourceId(Guid.NewGuid()), "仕様書.md", new string('A', 64), true);
        var service = new NotebookLmAuthorityService(new NotebookLmInMemoryAuthority([new NotebookLmAuthoritySeed(tenant, project, new EntityVersion(0), true, 5, [source])]), new AllowAll(), new FailOncePublisher());
        var session = new ActiveSession(tenant, new UserId(Guid.NewGuid()), ExternalUserRef.FromCommonUser(7, DateTimeOffset.UtcNow), DateTimeOffset.UtcNow, SessionState.Active);
        var screen = new TypedScreenContext("notebooklm", new ResourceKey(tenant, project, project), null, null, null, null, null, new Dictionary<string, string>());
        async Task<CommandContext> Ctx() => new(session, screen, "NotebookLm.Use",
            ((ServiceSucceeded<NotebookLmPanelSnapshot>)await service.GetPanelAsync(new(session, screen, "NotebookLm.Use", null), default)).EntityVersion,
            new OperationId(Guid.NewGuid().ToString()));
        var manifest = Assert.IsType<ServiceSucceeded<NotebookLmManifestView>>(await service.CreateManifestAsync(new(await Ctx(), [source.SourceId]), default));
        var link = Assert.IsType<ServiceSucceeded<NotebookLmPanelSnapshot>>(await service.RegisterLinkAsync(new(await Ctx(), manifest.Value.ManifestId, "https://notebooklm.example/n/1"), default)).Value.LinkId!.Value;
        var bytes = Encoding.UTF8.GetBytes("# まとめ\n");
        var hash = Convert.ToHexString(SHA256.HashData(bytes));

        var first = new ImportNotebookLmResultCommand(await Ctx(), link, "まとめ.md", bytes, hash);
        await Assert.ThrowsAsync<HttpRequestException>(() => service.ImportResultAsync(first, default));
        var import = new ImportNotebookLmResultCommand(await Ctx(), link, "まとめ.md", bytes, hash);
        var done = Assert.IsType<ServiceSucceeded<NotebookLmPanelSnapshot>>(await service.ImportResultAsync(import, default));
        Assert.Equal(done, await service.ImportResultAsync(import, default));
    }

    [Fact]
    public async Task SourcesManifestLinkOpenAndImport_ThenAStaleManifestAndABadHashAreRefused()
    {
        var folder = Directory.CreateTempSubdirectory("p010-nlm").FullName;
        var tenant = new TenantId(Guid.NewGuid());
        var project = new ResourceId(Guid.NewGuid());
        var allowed = new NotebookLmSourcePreviewItem(new ResourceId(Guid.NewGuid()), "仕様書.md", new string('A', 64), true);
        var hidden = new NotebookLmSourcePreviewItem(new ResourceId(Guid.NewGuid()), "給与.xlsx", new string('B', 64), false);
        var seed = new NotebookLmAuthoritySeed(tenant, project, new EntityVersion(0), true, 5, [allowed, hidden]);
        var service = new NotebookLmAuthorityService(new NotebookLmInMemoryAuthority([seed]), new AllowAll(), new FolderPublisher(folder));
        var session = new ActiveSession(tenant, new UserId(Guid.NewGuid()), ExternalUserRef.FromCommonUser(7, DateTimeOffset.UtcNow), DateTimeOffset.UtcNow, SessionState.Active);
        var screen = new TypedScreenContext("notebooklm", new ResourceKey(tenant, project, project), null, null, null, null, null, new Dictionary<string, string>());
        long version = 0;
        CommandContext Ctx() => new(session, screen, "NotebookLm.Use", new EntityVersion(version), new OperationId(Guid.NewGuid().ToString()));

        var sources = Assert.IsType<ServiceSucceeded<IReadOnlyList<NotebookLmSourcePreviewItem>>>(await service.PreviewSourcesAsync(new(Ctx()), default));
        Assert.Equal([allowed], sources.Value);

        var manifest = Assert.IsType<ServiceSucceeded<NotebookLmManifestView>>(await service.CreateManifestAsync(new(Ctx(), [allowed.SourceId, hidden.SourceId]), default));
        Assert.Equal([allowed], manifest.Value.Items);
        version = manifest.EntityVersion.Value;

        Assert.IsType<ServiceValidationFailed<NotebookLmPanelSnapshot>>(
            await service.RegisterLinkAsync(new(Ctx(), new NotebookLmManifestId(Guid.NewGuid()), "https://notebooklm.example/n/1"), default));
        var linked = Assert.IsType<ServiceSucceeded<NotebookLmPanelSnapshot>>(
            await service.RegisterLinkAsync(new(Ctx(), manifest.Value.ManifestId, "https://notebooklm.example/n/1"), default));
        Assert.Equal(NotebookLmConnectionState.Ready, linked.Value.ConnectionState);
        Assert.True(linked.Value.CanOpen && linked.Value.CanImport);
        version = linked.EntityVersion.Value;
        var link = linked.Value.LinkId!.Value;

        var open = Assert.IsType<ServiceSucceeded<NotebookLmLaunchDescriptor>>(await service.OpenAsync(new(Ctx(), link), default));
        Assert.Equal(48, open.Value.NavigationReferenceId.Length);

        var bytes = Encoding.UTF8.GetBytes("# まとめ\n");
        var hash = Convert.ToHexString(SHA256.HashData(bytes));
        Assert.IsType<ServiceValidationFailed<NotebookLmPanelSnapshot>>(
            await service.ImportResultAsync(new(Ctx(), link, "まとめ.md", bytes, new string('0', 64)), default));
        var imported = Assert.IsType<ServiceSucceeded<NotebookLmPanelSnapshot>>(
            await service.ImportResultAsync(new(Ctx(), link, "まとめ.md", bytes, hash), default));
        Assert.Equal(NotebookLmConnectionState.Completed, imported.Value.ConnectionState);
        Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(folder, "まとめ.md")));
    }
}
