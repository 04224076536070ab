/*
 * Builds an external-order panel view model wired to four supplier and notification commands, plus
 * a load delegate that reads the panel through the query service. Each command sets Loading, runs
 * its service call and routes the outcome back into the view model's snapshot, error message and
 * display state. The view model is created after the commands and is captured by them.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ProgressBoard.Application.Common;
using ProgressBoard.Application.ExternalOrder;
using ProgressBoard.ViewModels.ExternalOrder;
namespace ProgressBoard.Application.UiAdapters;
/// <summary>
/// Unlike the calendar factory, this factory checks all four dependencies for null up front, and
/// New only builds the command without recording it. Until the view model is assigned, every
/// canExecute returns false through ?.; execute relies on ! because it cannot run before then.
/// </summary>
public static class ExternalOrderUiAdapterFactory { public static UiAdapterHandle<ExternalOrderPanelViewModel> Create(IExternalOrderQuery query, IExternalOrderCommands commands, Func<QueryContext> queryContext, ExternalOrderUiCommandFactories commandFactories) { ArgumentNullException.ThrowIfNull(query); ArgumentNullException.ThrowIfNull(commands); ArgumentNullException.ThrowIfNull(queryContext); ArgumentNullException.ThrowIfNull(commandFactories); var adapters=new List<AsyncUiCommand>(); ExternalOrderPanelViewModel? viewModel=null; AsyncUiCommand New(Func<object?,CancellationToken,Task<ServiceResult<ExternalOrderPanelSnapshot>>> execute,Func<object?,bool> canExecute)=>new(async (p,ct)=>{viewModel!.DisplayState=ExternalOrderPanelDisplayState.Loading;UiServiceResultRouter.Apply(await execute(p,ct),viewModel.ApplySnapshot,m=>{viewModel.ErrorMessage=m;viewModel.DisplayState=ExternalOrderPanelDisplayState.PermissionDenied;},m=>{viewModel.ErrorMessage=m;viewModel.DisplayState=ExternalOrderPanelDisplayState.Error;},()=>viewModel.DisplayState=ExternalOrderPanelDisplayState.Ready);},canExecute);
// Only select forwards the UI parameter p into its command builder.
var select=New((p,ct)=>commands.SelectSupplierAsync(commandFactories.SelectSupplier(p),ct),a=>viewModel?.CanSelectSupplier==true);
// Preview, send and cancelQueued ignore p and build their commands from parameterless factories.
var preview=New((p,ct)=>commands.PreviewAsync(commandFactories.Preview(),ct),a=>viewModel?.CanPreview==true);
var send=New((p,ct)=>commands.SendAsync(commandFactories.Send(),ct),a=>viewModel?.CanSend==true);
var cancelQueued=New((p,ct)=>commands.CancelQueuedAsync(commandFactories.CancelQueued(),ct),a=>viewModel?.CanCancelQueued==true);
// The commands are added to adapters here, after the view model is built, in the order select,
// preview, send, cancelQueued. The load delegate re-reads queryContext() on each call and routes
// through the same states as the commands.
viewModel=new ExternalOrderPanelViewModel(select,preview,send,cancelQueued); adapters.Add(select);adapters.Add(preview);adapters.Add(send);adapters.Add(cancelQueued); return new UiAdapterHandle<ExternalOrderPanelViewModel>(viewModel,async ct=>{viewModel.DisplayState=ExternalOrderPanelDisplayState.Loading;UiServiceResultRouter.Apply(await query.GetPanelAsync(queryContext(),ct),viewModel.ApplySnapshot,m=>{viewModel.ErrorMessage=m;viewModel.DisplayState=ExternalOrderPanelDisplayState.PermissionDenied;},m=>{viewModel.ErrorMessage=m;viewModel.DisplayState=ExternalOrderPanelDisplayState.Error;},()=>viewModel.DisplayState=ExternalOrderPanelDisplayState.Ready);},adapters);} }
/// <summary>
/// CreateManifest, RegisterLink and ImportResult take the UI parameter; PreviewSources and Open
/// take none.
/// </summary>
public sealed record NotebookLmUiCommandFactories(Func<ProgressBoard.Application.NotebookLm.PreviewNotebookLmSourcesCommand> PreviewSources, Func<object?, ProgressBoard.Application.NotebookLm.CreateNotebookLmManifestCommand> CreateManifest, Func<object?, ProgressBoard.Application.NotebookLm.RegisterNotebookLmLinkCommand> RegisterLink, Func<ProgressBoard.Application.NotebookLm.OpenNotebookLmCommand> Open, Func<object?, ProgressBoard.Application.NotebookLm.ImportNotebookLmResultCommand> ImportResult);
