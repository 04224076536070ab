using System.Windows.Input;
using ProgressBoard.Application.Common;
using ProgressBoard.Application.ExternalOrder;
using ProgressBoard.Core.Identity;
using ProgressBoard.Core.Session;
using ProgressBoard.Domain.Common;
using ProgressBoard.Domain.ExternalOrder;
using ProgressBoard.ViewModels.ExternalOrder;

namespace Suite.Tests.P010_ProgressBoard.Views;

public class ExternalOrderPanelCommandsTests
{
    sealed class AllowAll : ICapabilityAuthorizer
    {
        public AuthorizationDecision Authorize(ActiveSession session, ResourceKey resource, string capabilityCode) => AuthorizationDecision.Allow;
    }

    sealed class NoDelivery : IExternalOrderDeliveryStatusReader
    {
        /// <summary>
        /// Gives a null delivery status for every order.
        /// </summary>
        public Task<ExternalOrderDeliveryStatusAuthority> ReadAsync(TenantId tenantId, ResourceId projectId, Guid orderId, CancellationToken ct) => Task.FromResult<ExternalOrderDeliveryStatusAuthority>(null!);
    }

    sealed class Clock : IExternalOrderServerClock { public DateTimeOffset UtcNow => DateTimeOffset.UtcNow; }

    /// <summary>
    /// A do-nothing command for the view model's own command slots, which these tests do not
    /// exercise.
    /// </summary>
    sealed class Idle : ICommand
    {
        public event EventHandler? CanExecuteChanged { add { } remove { } }
        public bool CanExecute(object? parameter) => true;
        public void Execute(object? parameter) { }
    }

    // The order authority as the panel sees it: one order, two suppliers, every call recorded.
    sealed class Orders(ExternalOrderPanelSnapshot panel, IReadOnlyList<ExternalSupplierCandidate> candidates) : IExternalOrderQuery, IExternalOrderCommands
    {
        /// <summary>
        /// Every command passed in, in call order, whatever its type.
        /// </summary>
        public readonly List<object> Sent = new();
        public Task<ServiceResult<ExternalOrderPanelSnapshot>> GetPanelAsync(QueryContext context, CancellationToken ct) =>
            Task.FromResult<ServiceResult<ExternalOrderPanelSnapshot>>(new ServiceSucceeded<ExternalOrderPanelSnapshot>(panel, new EntityVersion(3)));
        public Task<ServiceResult<IReadOnlyList<ExternalSupplierCandidate>>> GetSupplierCandidatesAsync(QueryContext context, CancellationToken ct) =>
            Task.FromResult<ServiceResult<IReadOnlyList<ExternalSupplierCandidate>>>(new ServiceSucceeded<IReadOnlyList<ExternalSupplierCandidate>>(candidates, new EntityVersion(3)));
        /// <summary>
        /// Records the command and answers with the unchanged snapshot at version 3, so no command
        /// alters what the panel shows.
        /// </summary>
        Task<ServiceResult<ExternalOrderPanelSnapshot>> Record(object command) { Sent.Add(command); return GetPanelAsync(null!, default); }
        public Task<ServiceResult<ExternalOrderPanelSnapshot>> SelectSupplierAsync(SelectExternalSupplierCommand command, CancellationToken ct) => Record(command);
        public Task<ServiceResult<ExternalOrderPanelSnapshot>> PreviewAsync(PreviewExternalNotificationCommand command, CancellationToken ct) => Record(command);
        public Task<ServiceResult<ExternalOrderPanelSnapshot>> SendAsync(SendExternalNotificationCommand command, CancellationToken ct) => Record(command);
        public Task<ServiceResult<ExternalOrderPanelSnapshot>> CancelQueuedAsync(CancelQueuedExternalNotificationCommand command, CancellationToken ct) => Record(command);
    }

    sealed class Prompt(Func<IReadOnlyList<ExternalSupplierCandidate>, ExternalSupplierRef?> choose) : IExternalSupplierSelectionPrompt
    {
        /// <summary>
        /// The chooser may return null, and the null-forgiving operator passes that on as the
        /// chosen supplier.
        /// </summary>
        public Task<ExternalSupplierRef> SelectAsync(IReadOnlyList<ExternalSupplierCandidate> candidates, CancellationToken ct) => Task.FromResult(choose(candidates)!);
    }

    sealed class Context(ExternalOrderPanelExecutionContext value) : IExternalOrderPanelContextSource
    {
        public ExternalOrderPanelExecutionContext Create() => value;
    }

    static (Orders Orders, ExternalOrderPanelCommands Commands, ExternalOrderPanelViewModel ViewModel) Panel(Func<IReadOnlyList<ExternalSupplierCandidate>, ExternalSupplierRef?> choose, ExternalNotificationState state = ExternalNotificationState.NotCreated)
    {
        var tenant = new TenantId(Guid.NewGuid());
        var project = new ResourceId(Guid.NewGuid());
        var order = new ExternalOrderId(Guid.NewGuid());
        var candidates = new[]
        {
            new ExternalSupplierCandidate(new ExternalSupplierRef("partner", "P1", "B1", "C1", "1"), "一の会社", "a***@example.jp"),
            new ExternalSupplierCandidate(new ExternalSupplierRef("partner", "P2", "B1", "C1", "1"), "二の会社", "b***@example.jp"),
        };
        // Only the notification state varies between tests; the other snapshot values are fixed.
        var snapshot = new ExternalOrderPanelSnapshot(order, null, "未選択", "未確認", new ExternalNotificationId(Guid.NewGuid()), state, "", true, true, true, true);
        var orders = new Orders(snapshot, candidates);
        var session = new ActiveSession(tenant, new UserId(Guid.NewGuid()), ExternalUserRef.FromCommonUser(7, DateTimeOffset.UtcNow), DateTimeOffset.UtcNow, SessionState.Active);
        var screen = new TypedScreenContext("SCR-033", new ResourceKey(tenant, project, project), null, null, new ResourceId(order.Value), null, null, new Dictionary<string, string>());
        var viewModel = new ExternalOrderPanelViewModel(new Idle(), new Idle(), new Idle(), new Idle());
        var adapter = new ExternalOrderPanelWorkspaceAdapter(
            new GetExternalOrderPanelWorkspaceService(orders, new GetExternalOrderDeliveryStatusService(new AllowAll(), new NoDelivery(), new Clock())), viewModel);
        // The same Orders instance serves as query and command side, so reads and sends meet in
        // one recorder.
        var commands = new ExternalOrderPanelCommands(new Context(new(session, screen, new OperationId(Guid.NewGuid().ToString()), CancellationToken.None)),
            orders, orders, new Prompt(choose), adapter);
        return (orders, commands, viewModel);
    }

    [Fact]
    public void SelectingASupplierSendsTheChosenOneAtTheReadVersion_AndReloadsThePanel()
    {
        // The chooser picks the second of the two candidates.
        var (orders, commands, viewModel) = Panel(candidates => candidates[1].Supplier);
        commands.Select.Execute(null);

        var sent = Assert.IsType<SelectExternalSupplierCommand>(Assert.Single(orders.Sent));
        Assert.Equal("P2", sent.Supplier.PartnerId);
        Assert.Equal("ExternalOrder.Supplier.Select", sent.Context.RequiredCapabilityCode);
        // The expected version is the 3 that the panel read returned.
        Assert.Equal(3, sent.Context.ExpectedVersion.Value);
        // The reload found no delivery record for the order, so the panel shows its empty state.
        Assert.Equal(ExternalOrderPanelDisplayState.Empty, viewModel.DisplayState);
        // Select stays executable after it has completed.
        Assert.True(commands.Select.CanExecute(null));
    }

    [Fact]
    public void ASupplierOutsideTheOfferedListIsNeverSent()
    {
        // The prompt returns a supplier whose partner id matches neither candidate.
        var (orders, commands, _) = Panel(_ => new ExternalSupplierRef("partner", "P9", "B1", "C1", "1"));
        commands.Select.Execute(null);
        Assert.Empty(orders.Sent);
    }

    [Fact]
    public void PreviewTakesTheDestinationAndTimeFromThePanel_AndWaitsForValidInput()
    {
        var (orders, commands, viewModel) = Panel(candidates => candidates[0].Supplier);
        viewModel.DestinationInput = "東京都千代田区";
        // Month 13 and day 40 cannot be parsed, so preview sends nothing.
        viewModel.ScheduledAtInput = "2026/13/40 09:00";
        commands.Preview.Execute(null);
        Assert.Empty(orders.Sent);

        viewModel.ScheduledAtInput = "2026/12/20 09:00";
        commands.Preview.Execute(null);
        var preview = Assert.IsType<PreviewExternalNotificationCommand>(Assert.Single(orders.Sent));
        Assert.Equal("東京都千代田区", preview.DeliveryDetails.Destination);
        // 09:00 entered in the panel equals midnight UTC, so the input is taken at a UTC+9 offset.
        Assert.Equal(new DateTimeOffset(2026, 12, 20, 0, 0, 0, TimeSpan.Zero), preview.DeliveryDetails.ScheduledAt.ToUniversalTime());
    }

    [Fact]
    public void SendIsRefusedWhileTheLastOutcomeIsUnknown_AndCancelOnlyForAQueuedNotice()
    {
        // While the outcome is unknown, neither send nor cancel produces a command.
        var (unknown, unknownCommands, _) = Panel(c => c[0].Supplier, ExternalNotificationState.OutcomeUnknown);
        unknownCommands.Send.Execute(null);
        unknownCommands.CancelQueued.Execute(null);
        Assert.Empty(unknown.Sent);

        var (queued, queuedCommands, _) = Panel(c => c[0].Supplier, ExternalNotificationState.Queued);
        // A queued notice lets cancel through, producing exactly one cancel command.
        queuedCommands.CancelQueued.Execute(null);
        Assert.IsType<CancelQueuedExternalNotificationCommand>(Assert.Single(queued.Sent));
    }
}
