/*
 * Composes the external-order panel only after the authority service runtime is ready.
 * ComposeAsync validates the request, awaits that runtime and rechecks cancellation and shutdown.
 * It then builds the workspace service and panel graph and wraps both in a ready result that takes
 * ownership of the runtime. If anything fails after the runtime is ready, the runtime is disposed
 * here before a not-ready code is returned. The ready result refuses access to its parts once
 * disposed and disposes the runtime only once.
 */
using ProgressBoard.Application.ExternalOrder;
using ProgressBoard.Controls;
using ProgressBoard.Infrastructure.ExternalOrder;
using ProgressBoard.ViewModels;
using ProgressBoard.ViewModels.ExternalOrder;

namespace ProgressBoard.Views.ExternalOrder;

/// <summary>
/// 外注パネルのUI組立入口。
/// 認可サービスの実行時構成が成立した場合だけパネル一式を組み立てる。
/// </summary>
public sealed class ExternalOrderPanelRuntimeComposition : IAsyncDisposable
{
    private readonly ExternalOrderAuthorityServiceRuntimeComposition runtime;
    private readonly IExternalOrderPanelContextSource context;
    private readonly IExternalSupplierSelectionPrompt prompt;
    private readonly GetExternalOrderDeliveryStatusService delivery;
    /// <summary>
    /// Nonzero after DisposeAsync. It is an int so it can be set with Interlocked and read with
    /// Volatile.
    /// </summary>
    private int shutdown;
    public ExternalOrderPanelRuntimeComposition(ExternalOrderAuthorityServiceRuntimeComposition runtime, IExternalOrderPanelContextSource context, IExternalSupplierSelectionPrompt prompt, GetExternalOrderDeliveryStatusService delivery)
    { this.runtime=runtime ?? throw new ArgumentNullException(nameof(runtime)); this.context=context ?? throw new ArgumentNullException(nameof(context)); this.prompt=prompt ?? throw new ArgumentNullException(nameof(prompt)); this.delivery=delivery ?? throw new ArgumentNullException(nameof(delivery)); }
    public async ValueTask<ExternalOrderPanelRuntimeResult> ComposeAsync(ExternalOrderAuthorityServiceRuntimeRequest request, CancellationToken ct)
    { if(ct.IsCancellationRequested||Volatile.Read(ref shutdown)!=0) return No("CANCELLED"); if(request is null||request.Session is null||!request.Session.IsUsable||!request.ProjectScope.IsComplete||request.ProjectScope.Project!=request.ProjectScope.Resource||request.Session.Tenant!=request.ProjectScope.Tenant) return No("INVALID");
     ExternalOrderAuthorityServiceRuntimeResult result; try{result=await runtime.ComposeAsync(request,ct);}catch{return No("RUNTIME_UNAVAILABLE");}
     // Checked again after the await because cancellation or shutdown can arrive in the meantime.
     // The ready runtime has no other owner yet, so it is disposed before returning.
     if(result is not ExternalOrderAuthorityServiceRuntimeReady ready) return No("RUNTIME_NOT_READY"); if(ct.IsCancellationRequested||Volatile.Read(ref shutdown)!=0){await ready.DisposeAsync();return No("CANCELLED");}
     // The same authority service fills two parameters of Create. If building the graph throws,
     // the runtime is disposed and GRAPH_UNAVAILABLE is returned.
     try{var authority=ready.Service; var workspace=new GetExternalOrderPanelWorkspaceService(authority,delivery); var graph=ExternalOrderPanelComposition.Create(context,authority,authority,prompt,workspace); return new ExternalOrderPanelRuntimeReady(graph,ready);}catch{await ready.DisposeAsync();return No("GRAPH_UNAVAILABLE");}
    }
    /// <summary>
    /// Only sets the flag. Later calls return CANCELLED, and calls in flight return CANCELLED if
    /// they have not yet passed the second check.
    /// </summary>
    public ValueTask DisposeAsync(){Interlocked.Exchange(ref shutdown,1);return ValueTask.CompletedTask;}
    private static ExternalOrderPanelRuntimeNotReady No(string code) => new("EXT_PANEL_RUNTIME_"+code);
}
/// <summary>組み立て済みのパネル一式と、それを支える実行時構成をまとめて所有する。</summary>
public sealed record ExternalOrderPanelRuntimeReady : ExternalOrderPanelRuntimeResult, IAsyncDisposable
{
    private readonly ExternalOrderPanelCompositionResult graph;
    private readonly ExternalOrderAuthorityServiceRuntimeReady runtime;
    private int disposed;
    internal ExternalOrderPanelRuntimeReady(ExternalOrderPanelCompositionResult graph,ExternalOrderAuthorityServiceRuntimeReady runtime){this.graph=graph;this.runtime=runtime;}
    /// <summary>
    /// Guards every part accessor, throwing ObjectDisposedException after DisposeAsync.
    /// </summary>
    private void Active(){if(Volatile.Read(ref disposed)!=0) throw new ObjectDisposedException(nameof(ExternalOrderPanelRuntimeReady));}
    public ExternalOrderPanel Panel{get{Active();return graph.Panel;}} public ExternalOrderPanelViewModel ViewModel{get{Active();return graph.ViewModel;}} public ExternalOrderPanelWorkspaceAdapter Adapter{get{Active();return graph.Adapter;}} public ExternalOrderPanelCommands Commands{get{Active();return graph.Commands;}}
    /// <summary>
    /// Interlocked.Exchange lets only the first of repeated or concurrent calls dispose the
    /// runtime.
    /// </summary>
    public async ValueTask DisposeAsync(){if(Interlocked.Exchange(ref disposed,1)==0) await runtime.DisposeAsync();}
}
