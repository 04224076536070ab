/*
 * Result types for panel runtime composition; not-ready results carry a code.
 */
namespace ProgressBoard.Views.ExternalOrder;

public abstract record ExternalOrderPanelRuntimeResult;
public sealed record ExternalOrderPanelRuntimeNotReady(string Code)
 : ExternalOrderPanelRuntimeResult;
