/*
 * Lets a Grid or Border act as a button. InvokableAccess makes the element focusable and a tab
 * stop, and runs the current action on Enter or Space. InvokablePeer presents the element to UI
 * Automation as a button that offers the Invoke pattern only while an action is set. Both helpers
 * receive a function that re-reads Invoked on every use, so the action can be set, swapped or
 * cleared at any time.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Threading;

namespace ProgressBoard.Controls;

/// <summary>Grid form of InvokableBorder for compound card action surfaces.</summary>
public sealed class InvokableGrid : System.Windows.Controls.Grid
{
    /// <summary>Set-time action lookup; null preserves passive Grid behavior.</summary>
    public Action? Invoked { get; set; }

    public InvokableGrid() => InvokableAccess.Prepare(this, () => Invoked);

    protected override AutomationPeer OnCreateAutomationPeer() =>
        new InvokablePeer(this, () => Invoked);
}

internal static class InvokableAccess
{
    public static void Prepare(FrameworkElement element, Func<Action?> action)
    {
        element.Focusable = true;
        // Grid and Border are not focusable by default, so without these two settings the key
        // handler would never receive keys.
        KeyboardNavigation.SetIsTabStop(element, true);
        element.KeyDown += (_, e) =>
        {
            if (e.Key is not (Key.Enter or Key.Space)) return;
            var invoked = action();
            // With no action the key is left unhandled and keeps routing to parent handlers.
            if (invoked is null) return;
            e.Handled = true;
            invoked();
        };
    }
}

internal sealed class InvokablePeer : FrameworkElementAutomationPeer, IInvokeProvider
{
    private readonly Func<Action?> _action;
    public InvokablePeer(FrameworkElement owner, Func<Action?> action) : base(owner) => _action = action;
    protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Button;
    protected override bool IsControlElementCore() => true;
    protected override bool IsContentElementCore() => true;
    protected override string GetClassNameCore() => Owner.GetType().Name;
    public override object? GetPattern(PatternInterface patternInterface) =>
        patternInterface == PatternInterface.Invoke && _action() is not null ? this : base.GetPattern(patternInterface);
    public void Invoke()
    {
        // UI Automation expects ElementNotEnabledException when a disabled element is invoked.
        if (!IsEnabled()) throw new ElementNotEnabledException();
        // The action is queued at Input priority rather than run inside the automation call, and
        // it is re-read when it runs; if it was cleared meanwhile, nothing happens.
        Owner.Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() => _action()?.Invoke()));
    }
}
