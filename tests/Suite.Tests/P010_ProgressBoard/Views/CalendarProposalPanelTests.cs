using ProgressBoard.Application.Calendar;
using ProgressBoard.Application.Common;
using ProgressBoard.Application.UiAdapters;
using ProgressBoard.Core.Identity;
using ProgressBoard.Core.Session;
using ProgressBoard.Domain.Common;
using ProgressBoard.ViewModels.Calendar;

namespace Suite.Tests.P010_ProgressBoard.Views;

public class CalendarProposalPanelTests
{
    /// <summary>
    /// Allows every capability, so the tests exercise the service logic without permission
    /// refusals.
    /// </summary>
    sealed class AllowAll : ICapabilityAuthorizer
    {
        public AuthorizationDecision Authorize(ActiveSession session, ResourceKey resource, string capabilityCode) => AuthorizationDecision.Allow;
    }

    // Stands in for the AI planner: two slots, the first one chosen.
    sealed class TwoSlots : ICalendarProposalPlanner
    {
        /// <summary>
        /// Returns the same plan on every call: one unknown input, two items with only the first
        /// marked selected, and a fixed source fingerprint.
        /// </summary>
        public Task<ServiceResult<CalendarProposalPlan>> PlanAsync(CommandContext context, CalendarProposalMode mode, string userConditions, CancellationToken ct)
        {
            var start = new DateTimeOffset(2026, 12, 21, 9, 0, 0, TimeSpan.FromHours(9));
            var items = new[]
            {
                new CalendarProposalItem(new(Guid.NewGuid()), new ResourceId(Guid.NewGuid()), start, start.AddHours(2), false, "図面を直す", true),
                new CalendarProposalItem(new(Guid.NewGuid()), new ResourceId(Guid.NewGuid()), start.AddDays(1), start.AddDays(1).AddHours(1), false, "現場確認", false),
            };
            return Task.FromResult<ServiceResult<CalendarProposalPlan>>(new ServiceSucceeded<CalendarProposalPlan>(
                new CalendarProposalPlan([new CalendarUnknownInput("WEATHER", "天気は未確認")], items, "fp-1"), new EntityVersion(0)));
        }
    }

    // Stands in for the calendar that receives the applied slots.
    sealed class Calendar(bool reachable) : ICalendarProposalAtomicPublisher
    {
        /// <summary>
        /// Collects the items of each successful call, so tests can count what reached the
        /// calendar.
        /// </summary>
        public readonly List<CalendarProposalItem> Published = new();
        public Task<ServiceResult<UnitValue>> DryRunAndPublishAsync(CommandContext context, CalendarProposalId proposalId, IReadOnlyList<CalendarProposalItem> items, string sourceFingerprint, CancellationToken ct)
        {
            // When unreachable, the call returns an authority-unavailable failure instead of
            // throwing, and records nothing.
            if (!reachable) return Task.FromResult<ServiceResult<UnitValue>>(new ServiceAuthorityUnavailable<UnitValue>(new ServiceFailure("DOWN", "予定表に届きません。")));
            Published.AddRange(items);
            return Task.FromResult<ServiceResult<UnitValue>>(new ServiceSucceeded<UnitValue>(UnitValue.Value, new EntityVersion(1)));
        }
    }

    /// <summary>
    /// Builds the service over one seeded workspace at version 0 and wires the UI adapter to it,
    /// returning the recording calendar for the asserts.
    /// </summary>
    static (UiAdapterHandle<CalendarWorkspaceViewModel> Handle, Calendar Calendar) Panel(bool reachable)
    {
        var tenant = new TenantId(Guid.NewGuid());
        var project = new ResourceId(Guid.NewGuid());
        var authority = new CalendarWorkspaceInMemoryAuthority([new CalendarWorkspaceSeed(tenant, project, new EntityVersion(0))]);
        var calendar = new Calendar(reachable);
        var service = new CalendarWorkspaceAuthorityService(authority, new AllowAll(), new TwoSlots(), calendar);
        var session = new ActiveSession(tenant, new UserId(Guid.NewGuid()), ExternalUserRef.FromCommonUser(7, DateTimeOffset.UtcNow), DateTimeOffset.UtcNow, SessionState.Active);
        var screen = new TypedScreenContext("SCR-032", new ResourceKey(tenant, project, project), null, null, null, null, null, new Dictionary<string, string>());
        var query = new QueryContext(session, screen, "Calendar.Read", null);
        // Blocks on the read and casts to success, so any other result fails with an invalid cast
        // rather than passing silently.
        CalendarWorkspaceSnapshot Read(out EntityVersion version)
        {
            var read = (ServiceSucceeded<CalendarWorkspaceSnapshot>)service.GetAsync(query, default).Result;
            version = read.EntityVersion;
            return read.Value;
        }
        // Each context carries the version read at that moment and a new operation id, so a
        // command built after an earlier one has succeeded sees the updated version.
        CommandContext Ctx() { Read(out var version); return new(session, screen, "Calendar.Propose", version, new OperationId(Guid.NewGuid().ToString())); }
        // The generate factory uses the panel's command parameter as the conditions text, with an
        // empty string for null. Apply re-reads the snapshot and sends the ids of the items marked
        // selected, and discard sends the current proposal id. The two factories in between throw,
        // since these tests never reach them.
        var handle = CalendarUiAdapterFactory.Create(service, service, () => query, new CalendarUiCommandFactories(
            conditions => new GenerateCalendarProposalCommand(Ctx(), CalendarProposalMode.DeadlineRecovery, (string?)conditions ?? ""),
            _ => throw new NotSupportedException(),
            _ => throw new NotSupportedException(),
            () => { var now = Read(out _); return new ApplyCalendarProposalCommand(Ctx(), now.ProposalId!.Value, now.Items.Where(x => x.Selected).Select(x => x.ItemId).ToHashSet()); },
            () => new DiscardCalendarProposalCommand(Ctx(), Read(out _).ProposalId!.Value)));
        return (handle, calendar);
    }

    [Fact]
    public async Task GenerateThenApplyPublishesTheChosenSlotOnly_AndAnAppliedProposalOffersNothingMore()
    {
        var (handle, calendar) = Panel(reachable: true);
        var vm = handle.ViewModel;
        await handle.LoadAsync(default);
        // Before any proposal the panel is Empty: generating is allowed and applying is not.
        Assert.Equal(CalendarWorkspaceDisplayState.Empty, vm.DisplayState);
        Assert.True(vm.CanGenerate);
        Assert.False(vm.ApplyCalendarProposalCommand.CanExecute(null));

        vm.GenerateCalendarProposalCommand.Execute("来週中に");
        Assert.Equal(CalendarWorkspaceDisplayState.Ready, vm.DisplayState);
        // The summaries count the planner's two items, report the one selected item and show the
        // text of the single unknown input.
        Assert.Equal("2件の仮配置案", vm.ProposalSummary);
        Assert.Equal("1件を選択中", vm.SelectedSummary);
        Assert.Equal("天気は未確認", vm.UnknownInputsSummary);
        Assert.True(vm.CanApply && vm.CanDiscard);

        vm.ApplyCalendarProposalCommand.Execute(null);
        // Of the two slots, only the selected one is published.
        Assert.Equal("図面を直す", Assert.Single(calendar.Published).SafeSummary);
        // Applying closes the proposal: nothing can be applied, discarded, edited or generated
        // afterwards.
        Assert.False(vm.CanApply || vm.CanDiscard || vm.CanEdit);
        Assert.False(vm.CanGenerate);
    }

    [Fact]
    public async Task AnUnreachableCalendarLeavesTheOutcomeOpen_AndNoSecondApplyIsOffered()
    {
        var (handle, calendar) = Panel(reachable: false);
        var vm = handle.ViewModel;
        await handle.LoadAsync(default);
        // A null parameter reaches the planner as an empty conditions string through the factory.
        vm.GenerateCalendarProposalCommand.Execute(null);
        vm.ApplyCalendarProposalCommand.Execute(null);
        // The unavailable calendar leaves the panel in Error, with the message that blocks a rerun
        // until the result is confirmed.
        Assert.Equal(CalendarWorkspaceDisplayState.Error, vm.DisplayState);
        Assert.Equal("反映結果を確認するまで再実行できません。", vm.ErrorMessage);
        Assert.Empty(calendar.Published);

        // After a reload, apply stays unavailable while a new generation is allowed.
        await handle.LoadAsync(default);
        Assert.False(vm.CanApply);
        Assert.True(vm.CanGenerate);
    }

    // Stands in for a calendar whose first call breaks off in transport.
    sealed class DropsFirstCall : ICalendarProposalAtomicPublisher
    {
        /// <summary>
        /// Counts calls so the first can fail and later ones succeed.
        /// </summary>
        int calls;
        /// <summary>
        /// The first call throws HttpRequestException as soon as the method is called, before any
        /// task exists; later calls succeed at version 1.
        /// </summary>
        public Task<ServiceResult<UnitValue>> DryRunAndPublishAsync(CommandContext context, CalendarProposalId proposalId, IReadOnlyList<CalendarProposalItem> items, string sourceFingerprint, CancellationToken ct)
            => ++calls == 1 ? throw new HttpRequestException("接続が切れました。") : Task.FromResult<ServiceResult<UnitValue>>(new ServiceSucceeded<UnitValue>(UnitValue.Value, new EntityVersion(1)));
    }

    /// <summary>
    /// Builds a service and generates a proposal straight through it. The returned factory makes a
    /// new apply command on each call, with a fresh context and operation id, for the items the
    /// generated snapshot marked selected.
    /// </summary>
    static async Task<(CalendarWorkspaceAuthorityService Service, Func<ApplyCalendarProposalCommand> Apply)> Generated(ICalendarProposalAtomicPublisher calendar)
    {
        var tenant = new TenantId(Guid.NewGuid());
        var project = new ResourceId(Guid.NewGuid());
        var service = new CalendarWorkspaceAuthorityService(new CalendarWorkspaceInMemoryAuthority([new CalendarWorkspaceSeed(tenant, project, new EntityVersion(0))]), new AllowAll(), new TwoSlots(), calendar);
        var session = new ActiveSession(tenant, new UserId(Guid.NewGuid()), ExternalUserRef.FromCommonUser(7, DateTimeOffset.UtcNow), DateTimeOffset.UtcNow, SessionState.Active);
        var screen = new TypedScreenContext("SCR-032", new ResourceKey(tenant, project, project), null, null, null, null, null, new Dictionary<string, string>());
        CommandContext Ctx()
        {
            var read = (ServiceSucceeded<CalendarWorkspaceSnapshot>)service.GetAsync(new QueryContext(session, screen, "Calendar.Read", null), default).Result;
            return new(session, screen, "Calendar.Propose", read.EntityVersion, new OperationId(Guid.NewGuid().ToString()));
        }
        var generated = (ServiceSucceeded<CalendarWorkspaceSnapshot>)await service.GenerateAsync(new GenerateCalendarProposalCommand(Ctx(), CalendarProposalMode.DeadlineRecovery, ""), default);
        return (service, () => new ApplyCalendarProposalCommand(Ctx(), generated.Value.ProposalId!.Value, generated.Value.Items.Where(x => x.Selected).Select(x => x.ItemId).ToHashSet()));
    }

    [Fact]
    public async Task AnApplyRetriedAfterALostResponseGetsItsSuccessBack_AndPublishesOnce()
    {
        var calendar = new Calendar(reachable: true);
        var (service, apply) = await Generated(calendar);
        // One command object is applied twice, so both calls share one operation id, as a client
        // retrying after a lost response would.
        var command = apply();
        var first = Assert.IsType<ServiceSucceeded<CalendarWorkspaceSnapshot>>(await service.ApplyAsync(command, default));
        var retried = Assert.IsType<ServiceSucceeded<CalendarWorkspaceSnapshot>>(await service.ApplyAsync(command, default));
        // The retry gets the same version back, and the calendar has seen only one publish.
        Assert.Equal(first.EntityVersion, retried.EntityVersion);
        Assert.Single(calendar.Published);
    }

    [Fact]
    public async Task AnApplyBrokenOffInTransportCanBeAppliedAgain()
    {
        var (service, apply) = await Generated(new DropsFirstCall());
        // The transport exception reaches the caller as it was thrown.
        await Assert.ThrowsAsync<HttpRequestException>(() => service.ApplyAsync(apply(), default));
        // A new command with a new operation id succeeds, so the broken-off attempt did not close
        // the proposal.
        Assert.IsType<ServiceSucceeded<CalendarWorkspaceSnapshot>>(await service.ApplyAsync(apply(), default));
    }
}
