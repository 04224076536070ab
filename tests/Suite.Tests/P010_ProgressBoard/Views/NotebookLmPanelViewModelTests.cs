/*
 * Builds the NotebookLm panel over an in-memory authority seeded with one project and one source,
 * with an authorizer that either allows or denies every request. It then drives the panel through
 * load, manifest creation and link registration. Each command is built with a context whose
 * version is read fresh from the service. The register command takes the id of the latest manifest
 * that manifestReady appended to the list, so a manifest has to exist before a link can be
 * registered. The tests check the display state and the Can flags at each step, and what a denied
 * reader sees.
 */
using ProgressBoard.Application.Common;
using ProgressBoard.Application.NotebookLm;
using ProgressBoard.Application.UiAdapters;
using ProgressBoard.Core.Identity;
using ProgressBoard.Core.Session;
using ProgressBoard.Domain.Common;
using ProgressBoard.ViewModels.NotebookLm;

namespace Suite.Tests.P010_ProgressBoard.Views;

public class NotebookLmPanelViewModelTests
{
    /// <summary>
    /// Answers every authorization with Allow or with an explicit denial, depending on the flag
    /// given at construction.
    /// </summary>
    sealed class Gate(bool allow) : ICapabilityAuthorizer
    {
        public AuthorizationDecision Authorize(ActiveSession session, ResourceKey resource, string capabilityCode) =>
            allow ? AuthorizationDecision.Allow : AuthorizationDecision.Deny(DenyReason.ExplicitlyDenied);
    }

    /// <summary>
    /// Publishing imported results is not exercised here; any call throws.
    /// </summary>
    sealed class NoPublisher : INotebookLmImportedResultPublisher
    {
        public Task<ServiceResult<UnitValue>> PublishAsync(CommandContext context, string displayName, ReadOnlyMemory<byte> bytes, string sha256, CancellationToken ct) => throw new NotSupportedException();
    }

    /// The panel as the feature view builds it: the view model and its commands from NotebookLmUiAdapterFactory over the authority service.
    static (UiAdapterHandle<NotebookLmPanelViewModel> Handle, NotebookLmSourcePreviewItem Source, List<NotebookLmManifestView> Manifests) Panel(bool allow)
    {
        var tenant = new TenantId(Guid.NewGuid());
        var project = new ResourceId(Guid.NewGuid());
        var source = new NotebookLmSourcePreviewItem(new ResourceId(Guid.NewGuid()), "仕様書.md", new string('A', 64), true);
        var service = new NotebookLmAuthorityService(
            new NotebookLmInMemoryAuthority([new NotebookLmAuthoritySeed(tenant, project, new EntityVersion(0), true, 5, [source])]),
            new Gate(allow), new NoPublisher());
        var session = new ActiveSession(tenant, new UserId(Guid.NewGuid()), ExternalUserRef.FromCommonUser(7, DateTimeOffset.UtcNow), DateTimeOffset.UtcNow, SessionState.Active);
        var screen = new TypedScreenContext("SCR-030", new ResourceKey(tenant, project, project), null, null, null, null, null, new Dictionary<string, string>());
        var query = new QueryContext(session, screen, "NotebookLm.Read", null);
        // Each command carries the version the panel last read, as the screen does.
        CommandContext Ctx() => new(session, screen, "NotebookLm.Use",
            ((ServiceSucceeded<NotebookLmPanelSnapshot>)service.GetPanelAsync(query, default).Result).EntityVersion, new OperationId(Guid.NewGuid().ToString()));
        // manifestReady appends each created manifest here, and the register factory reads the
        // last one with manifests[^1], which throws on an empty list.
        var manifests = new List<NotebookLmManifestView>();
        // The same service object fills both service roles the factory asks for; the last two
        // command factories throw if they are ever called.
        var handle = NotebookLmUiAdapterFactory.Create(service, service, () => query,
            new NotebookLmUiCommandFactories(
                () => new PreviewNotebookLmSourcesCommand(Ctx()),
                ids => new CreateNotebookLmManifestCommand(Ctx(), (IReadOnlyCollection<ResourceId>)ids!),
                reference => new RegisterNotebookLmLinkCommand(Ctx(), manifests[^1].ManifestId, (string)reference!),
                () => throw new NotSupportedException(),
                _ => throw new NotSupportedException()),
            manifestReady: manifests.Add);
        return (handle, source, manifests);
    }

    [Fact]
    public async Task LoadsEmpty_ThenReadyOnceTheNoteIsRegistered_AndLoadingOffersNothing()
    {
        // Before LoadAsync the view model sits in Loading and offers no source preview.
        var (handle, source, manifests) = Panel(allow: true);
        var vm = handle.ViewModel;
        Assert.Equal(NotebookLmPanelDisplayState.Loading, vm.DisplayState);
        Assert.False(vm.CanPreviewSources);

        await handle.LoadAsync(default);
        // With no notebook registered, the load ends in Empty, showing the unregistered text;
        // preview and manifest creation are offered, but registering and opening are not.
        Assert.Equal(NotebookLmPanelDisplayState.Empty, vm.DisplayState);
        Assert.Equal("未登録", vm.RegisteredNotebookDisplay);
        Assert.True(vm.CanPreviewSources && vm.CanCreateManifest);
        Assert.False(vm.CanRegister || vm.CanOpen);
        Assert.False(vm.RegisterNotebookLmLinkCommand.CanExecute("https://notebooklm.example/n/1"));

        // Creating a manifest is what enables registration.
        vm.CreateNotebookLmManifestCommand.Execute(new[] { source.SourceId });
        Assert.Single(manifests);
        Assert.True(vm.CanRegister);
        // Registering the link moves the panel to Ready and enables both open and import.
        vm.RegisterNotebookLmLinkCommand.Execute("https://notebooklm.example/n/1");
        Assert.Equal(NotebookLmPanelDisplayState.Ready, vm.DisplayState);
        Assert.True(vm.CanOpen && vm.CanImport);

        // Setting DisplayState back to Loading by hand turns off CanOpen and the open command's
        // CanExecute, so these depend on the display state as well as on the registered link.
        vm.DisplayState = NotebookLmPanelDisplayState.Loading;
        Assert.False(vm.CanOpen || vm.OpenNotebookLmCommand.CanExecute(null));
    }

    [Fact]
    public async Task ARefusedReaderSeesThePermissionState()
    {
        // With the authorizer denying, the load ends in PermissionDenied, shows the permission
        // message and offers no preview.
        var (handle, _, _) = Panel(allow: false);
        await handle.LoadAsync(default);
        Assert.Equal(NotebookLmPanelDisplayState.PermissionDenied, handle.ViewModel.DisplayState);
        Assert.Equal("この操作は許可されていません。", handle.ViewModel.ErrorMessage);
        Assert.False(handle.ViewModel.CanPreviewSources);
    }
}
