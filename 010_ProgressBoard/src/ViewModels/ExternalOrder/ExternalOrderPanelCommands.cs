/*
 * Exposes four external-order panel actions as ICommand objects: choosing a supplier, previewing a
 * notification, sending it and cancelling a queued one. All four share one busy flag, so only one
 * action runs at a time. Each run checks the session and screen context and reads the panel
 * snapshot, which must belong to the screen's task. It then issues the chosen command under the
 * snapshot's entity version. Once the snapshot is confirmed, the workspace is reloaded whatever
 * the command's outcome. Finally the flag is cleared and every command re-raises
 * CanExecuteChanged.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using ProgressBoard.Application.Common;
using ProgressBoard.Application.ExternalOrder;
using ProgressBoard.Core.Identity;
using ProgressBoard.Domain.Common;

namespace ProgressBoard.ViewModels.ExternalOrder
{
    public sealed class ExternalOrderPanelCommands
    {
        private readonly IExternalOrderPanelContextSource context;
        private readonly IExternalOrderQuery query;
        private readonly IExternalOrderCommands commands;
        private readonly IExternalSupplierSelectionPrompt prompt;
        private readonly IExternalOrderPanelWorkspaceReloader adapter;
        /// <summary>
        /// 0 while idle and 1 while an action runs; Run sets it atomically, its finally block
        /// clears it, and CanStart reads it.
        /// </summary>
        private int busy;

        /// <summary>
        /// Accepts the concrete adapter and delegates to the internal constructor through the
        /// reloader interface; the same object is also the fallback delivery-details source in
        /// Preview if it implements that interface.
        /// </summary>
        public ExternalOrderPanelCommands(
            IExternalOrderPanelContextSource context,
            IExternalOrderQuery query,
            IExternalOrderCommands commands,
            IExternalSupplierSelectionPrompt prompt,
            ExternalOrderPanelWorkspaceAdapter adapter)
            : this(
                context,
                query,
                commands,
                prompt,
                (IExternalOrderPanelWorkspaceReloader)adapter)
        {
        }

        internal ExternalOrderPanelCommands(
            IExternalOrderPanelContextSource context,
            IExternalOrderQuery query,
            IExternalOrderCommands commands,
            IExternalSupplierSelectionPrompt prompt,
            IExternalOrderPanelWorkspaceReloader adapter)
        {
            this.context = context ?? throw new ArgumentNullException("context");
            this.query = query ?? throw new ArgumentNullException("query");
            this.commands = commands ?? throw new ArgumentNullException("commands");
            this.prompt = prompt ?? throw new ArgumentNullException("prompt");
            this.adapter = adapter ?? throw new ArgumentNullException("adapter");
            // The kind codes 0 to 3 select the branch and operation name in Run; sharing CanStart
            // means one running action disables all four commands.
            Select = new AsyncCommand(p => Run(0, p), CanStart);
            Preview = new AsyncCommand(p => Run(1, p), CanStart);
            Send = new AsyncCommand(p => Run(2, p), CanStart);
            CancelQueued = new AsyncCommand(p => Run(3, p), CanStart);
        }

        public ICommand Select { get; }
        public ICommand Preview { get; }
        public ICommand Send { get; }
        public ICommand CancelQueued { get; }

        private async Task Run(int kind, object parameter)
        {
            // Only the caller that flips 0 to 1 proceeds; a second click while busy returns here,
            // before the try, so it never resets a flag it does not own.
            if (Interlocked.CompareExchange(ref busy, 1, 0) != 0)
            {
                return;
            }
            // Raised after taking the flag so bound controls re-query CanExecute and show as
            // disabled.
            Raise();
            QueryContext q = null;
            CancellationToken token = default(CancellationToken);
            bool reload = false;
            try
            {
                var c = context.Create();
                token = c.CancellationToken;
                // Any failed check ends the run with reload still false, so nothing is reloaded.
                // For example, a session tenant that differs from the screen scope's tenant
                // returns here, and finally only clears the flag.
                if (c.Session == null || !c.Session.IsUsable || c.Screen == null ||
                    !c.Screen.Scope.IsComplete || c.Session.Tenant !=
                    c.Screen.Scope.Tenant || !c.Screen.TaskId.HasValue ||
                    c.Screen.TaskId.GetValueOrDefault().Value == Guid.Empty ||
                    !c.OperationId.IsValid || token.IsCancellationRequested)
                {
                    return;
                }
                // The same read context is reused for the reload in finally.
                q = new QueryContext(c.Session, c.Screen, "ExternalOrder.Read", null);
                var a = await query.GetPanelAsync(q, token);
                ServiceSucceeded<ExternalOrderPanelSnapshot> panel;
                // The snapshot must be a success whose OrderId equals the screen's TaskId; if the
                // screen now points at another task, the run stops without a reload.
                if (token.IsCancellationRequested ||
                    !((panel = a as ServiceSucceeded<
                        ExternalOrderPanelSnapshot>) != null) ||
                    panel.Value.OrderId.Value !=
                    c.Screen.TaskId.GetValueOrDefault().Value)
                {
                    return;
                }
                // From here on the finally block reloads the panel, even when a branch returns
                // early or a command throws.
                reload = true;
                // The command carries the entity version of the snapshot just read, tying it to
                // the state the checks below were made against.
                var commandContext = new CommandContext(
                    c.Session,
                    c.Screen,
                    kind == 0 ? "ExternalOrder.Supplier.Select"
                    : kind == 1 ? "ExternalOrder.Preview"
                    : kind == 2 ? "ExternalOrder.Send"
                    : "ExternalOrder.CancelQueued",
                    panel.EntityVersion,
                    c.OperationId);
                if (kind == 0)
                {
                    var s = await query.GetSupplierCandidatesAsync(q, token);
                    ServiceSucceeded<
                        System.Collections.Generic.IReadOnlyList<ExternalSupplierCandidate>
                    > candidates;
                    // Candidates must share the panel's entity version, be non-null and have
                    // distinct suppliers; three entries with two sharing a supplier give a
                    // distinct count of 2 against 3 and abort.
                    if (token.IsCancellationRequested ||
                        !((candidates = s as ServiceSucceeded<
                            System.Collections.Generic.IReadOnlyList<ExternalSupplierCandidate>
                        >) != null) ||
                        candidates.EntityVersion != panel.EntityVersion ||
                        candidates.Value == null ||
                        candidates.Value.Any(x => x == null) ||
                        candidates.Value
                            .Select(x => x.Supplier)
                            .Distinct()
                            .Count() !=
                        candidates.Value.Count)
                    {
                        return;
                    }
                    var chosen = await prompt.SelectAsync(
                        candidates.Value,
                        token);
                    // The chosen supplier must match exactly one candidate; a value outside the
                    // list counts 0 and aborts before any command is sent.
                    if (token.IsCancellationRequested ||
                        chosen == null ||
                        candidates.Value.Count(x => x.Supplier == chosen) != 1)
                    {
                        return;
                    }
                    // The returned result is not inspected; the outcome reaches the panel through
                    // the reload in finally.
                    await commands.SelectSupplierAsync(
                        new SelectExternalSupplierCommand(
                            commandContext,
                            panel.Value.OrderId,
                            chosen),
                        token);
                    if (token.IsCancellationRequested)
                    {
                        return;
                    }
                }
                else if (kind == 1)
                {
                    // A details source passed as the command parameter takes precedence over the
                    // adapter.
                    var source = parameter as IExternalOrderDeliveryDetailsSource ??
                        adapter as IExternalOrderDeliveryDetailsSource;
                    ExternalOrderDeliveryDetails details;
                    // Preview is refused when the panel disallows it, when the notification
                    // outcome is unknown, or when no delivery details can be obtained.
                    if (!panel.Value.CanPreview ||
                        panel.Value.NotificationState ==
                        ExternalNotificationState.OutcomeUnknown ||
                        source == null || !source.TryGetDeliveryDetails(
                            out details))
                    {
                        return;
                    }
                    await commands.PreviewAsync(
                        new PreviewExternalNotificationCommand(
                            commandContext,
                            panel.Value.OrderId,
                            details),
                        token);
                    if (token.IsCancellationRequested)
                    {
                        return;
                    }
                }
                else if (kind == 2)
                {
                    // Send needs permission, an existing notification id, and a state other than
                    // OutcomeUnknown.
                    if (!panel.Value.CanSend ||
                        !panel.Value.NotificationId.HasValue ||
                        panel.Value.NotificationState ==
                        ExternalNotificationState.OutcomeUnknown)
                    {
                        return;
                    }
                    await commands.SendAsync(
                        new SendExternalNotificationCommand(
                            commandContext,
                            panel.Value.OrderId,
                            panel.Value.NotificationId.Value),
                        token);
                    if (token.IsCancellationRequested)
                    {
                        return;
                    }
                }
                else
                {
                    // Cancelling is allowed only while the notification is exactly in the Queued
                    // state.
                    if (!panel.Value.CanCancelQueued ||
                        !panel.Value.NotificationId.HasValue ||
                        panel.Value.NotificationState !=
                        ExternalNotificationState.Queued)
                    {
                        return;
                    }
                    await commands.CancelQueuedAsync(
                        new CancelQueuedExternalNotificationCommand(
                            commandContext,
                            panel.Value.NotificationId.Value),
                        token);
                    if (token.IsCancellationRequested)
                    {
                        return;
                    }
                }
                if (token.IsCancellationRequested)
                {
                    return;
                }
            }
            catch
            {
                // Any exception ends the run silently; finally still reloads if the snapshot was
                // confirmed, and still clears the flag.
                return;
            }
            finally
            {
                // Reload failures are swallowed so the busy flag is always released below.
                if (reload && q != null)
                {
                    try
                    {
                        await adapter.LoadAsync(q, token);
                    }
                    catch
                    {
                    }
                }
                // Cleared before Raise so CanExecute reports true when controls re-query.
                Interlocked.Exchange(ref busy, 0);
                Raise();
            }
        }

        private bool CanStart()
        {
            // Volatile.Read returns the latest flag value even when CanExecute is queried from a
            // different thread than the one that set it.
            return Volatile.Read(ref busy) == 0;
        }

        private void Raise()
        {
            // The cast holds because the constructor creates all four commands as AsyncCommand.
            foreach (var command in new ICommand[] { Select, Preview, Send, CancelQueued })
            {
                ((AsyncCommand)command).Raise();
            }
        }

        private sealed class AsyncCommand : ICommand
        {
            private Func<object, Task> run;
            private Func<bool> canRun;

            public AsyncCommand(Func<object, Task> run, Func<bool> canRun)
            {
                this.run = run;
                this.canRun = canRun;
            }

            public event EventHandler CanExecuteChanged;

            public bool CanExecute(object parameter)
            {
                return canRun();
            }

            /// <summary>
            /// Execute does not consult CanExecute; the atomic check in Run is what prevents
            /// overlapping runs. Exceptions are caught because an async void method would otherwise
            /// let them escape.
            /// </summary>
            public async void Execute(object parameter)
            {
                try
                {
                    await run(parameter);
                }
                catch
                {
                }
            }

            public void Raise()
            {
                // The handler is copied to a local first, so an unsubscribe between the check and
                // the call cannot leave a null invocation.
                var h = CanExecuteChanged;
                if (h != null)
                {
                    h(this, EventArgs.Empty);
                }
            }
        }
    }
}
