/*
 * A Border that becomes a keyboard tab stop and a UI Automation button through the same
 * InvokableAccess and InvokablePeer helpers as InvokableGrid.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Threading;

namespace ProgressBoard.Controls;

/// <summary>
/// Border form of InvokableGrid.
/// </summary>
public sealed class InvokableBorder : System.Windows.Controls.Border
{
    public System.Action? Invoked { get; set; }
    /// <summary>
    /// The lambda reads Invoked at key-press time, so the action can be assigned after
    /// construction.
    /// </summary>
    public InvokableBorder() => InvokableAccess.Prepare(this, () => Invoked);
    protected override System.Windows.Automation.Peers.AutomationPeer OnCreateAutomationPeer()
        => new InvokablePeer(this, () => Invoked);
}
