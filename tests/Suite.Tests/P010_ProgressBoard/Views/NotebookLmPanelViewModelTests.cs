using System.Windows.Input;
using ProgressBoard.Application.Common;
using ProgressBoard.Application.NotebookLm;
using ProgressBoard.Core.Identity;
using ProgressBoard.Core.Session;
using ProgressBoard.Domain.Common;
using ProgressBoard.ViewModels.NotebookLm;

namespace Suite.Tests.P010_ProgressBoard.Views;

public class NotebookLmPanelViewModelTests
{
    sealed class AllowAll : ICapabilityAuthorizer
    {
        public AuthorizationDecision Authorize(ActiveSession session, ResourceKey resource, string capabilityCode) => AuthorizationDecision.Allow;
    }

    sealed class NoPublisher : INotebookLmImportedResultPublisher
    {
        public Task<ServiceResult<UnitValue>> PublishAsync(CommandContext context, string displayName, ReadOnlyMemory<byte> bytes, string sha256, CancellationToken ct) => throw new NotSupportedException();
    }

    sealed class Idle : ICommand
    {
        public event EventHandler? CanExecuteChanged { add { } remove { } }
        public bool CanExecute(object? parameter) => true;
        public void Execute(object? parameter) { }
    }

    [Fact]
    public async Task LoadingThenEmptyThenReadyAfterTheLinkIsRegistered_AndBlockedStatesOfferNothing()
    {
        var tenant = new TenantId(Guid.NewGuid());
        var project = new ResourceId(Guid.NewGuid());
        var source = new NotebookLmSourcePreviewItem(new ResourceId(Guid.NewGuid()), "仕様書.md", new string('A', 64), true);
        var service = new NotebookLmAuthorityService(
            new NotebookLmInMemoryAuthority([new NotebookLmAuthoritySeed(tenant, project, new EntityVersion(0), true, 5, [source])]),
            new AllowAll(), new NoPublisher());
        var session = new ActiveSession(tenant, new UserId(Guid.NewGuid()), ExternalUserRef.FromCommonUser(7, DateTimeOffset.UtcNow), DateTimeOffset.UtcNow, SessionState.Active);
        var screen = new TypedScreenContext("SCR-030", new ResourceKey(tenant, project, project), null, null, null, null, null, new Dictionary<string, string>());
        var query = new QueryContext(session, screen, "NotebookLm.Read", null);
        var vm = new NotebookLmPanelViewModel(new Idle(), new Idle(), new Idle(), new Idle(), new Idle());
        var raised = new List<string?>();
        vm.PropertyChanged += (_, e) => raised.Add(e.PropertyName);

        Assert.Equal(NotebookLmPanelDisplayState.Loading, vm.DisplayState);
        Assert.False(vm.CanPreviewSources);

        var first = Assert.IsType<ServiceSucceeded<NotebookLmPanelSnapshot>>(await service.GetPanelAsync(query, default));
        vm.ApplySnapshot(first.Value);
        Assert.Equal(NotebookLmPanelDisplayState.Empty, vm.DisplayState);
        Assert.Equal("未登録", vm.RegisteredNotebookDisplay);
        Assert.True(vm.CanPreviewSources && vm.CanCreateManifest);
        Assert.False(vm.CanRegister || vm.CanOpen || vm.CanImport);

        CommandContext Ctx(EntityVersion version) => new(session, screen, "NotebookLm.Use", version, new OperationId(Guid.NewGuid().ToString()));
        var manifest = Assert.IsType<ServiceSucceeded<NotebookLmManifestView>>(await service.CreateManifestAsync(new(Ctx(first.EntityVersion), [source.SourceId]), default));
        var linked = Assert.IsType<ServiceSucceeded<NotebookLmPanelSnapshot>>(
            await service.RegisterLinkAsync(new(Ctx(manifest.EntityVersion), manifest.Value.ManifestId, "https://notebooklm.example/n/1"), default));
        raised.Clear();
        vm.ApplySnapshot(linked.Value);
        Assert.Equal(NotebookLmPanelDisplayState.Ready, vm.DisplayState);
        Assert.True(vm.CanOpen && vm.CanImport);
        Assert.Contains(nameof(vm.CanOpen), raised);

        vm.DisplayState = NotebookLmPanelDisplayState.PermissionDenied;
        Assert.False(vm.CanPreviewSources || vm.CanOpen || vm.CanImport);
        vm.DisplayState = NotebookLmPanelDisplayState.Loading;
        Assert.False(vm.CanOpen);
    }
}
