/*
 * Connects a calendar workspace view model to its query and command services. Each of the five UI
 * commands runs a service call and feeds the resulting snapshot or failure message back into the
 * view model. The returned handle also carries a load delegate that fetches the workspace through
 * the query.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ProgressBoard.Application.Calendar;
using ProgressBoard.Application.Common;
using ProgressBoard.ViewModels.Calendar;
namespace ProgressBoard.Application.UiAdapters;
/// <summary>
/// The view model local stays null while the commands are built, so canExecute uses ?. and reports
/// false until it is assigned; execute bodies use ! because a command only runs once the view model
/// holds it. Each command sets Loading, awaits its service call, then hands the result to
/// UiServiceResultRouter with snapshot, permission-denied, error and Ready callbacks. New also
/// records every command in the adapters list given to the handle. The load delegate calls
/// queryContext() on each run.
/// </summary>
public static class CalendarUiAdapterFactory { public static UiAdapterHandle<CalendarWorkspaceViewModel> Create(ICalendarWorkspaceQuery query, ICalendarWorkspaceCommands commands, Func<QueryContext> queryContext, CalendarUiCommandFactories commandFactories) { var adapters = new List<AsyncUiCommand>(); CalendarWorkspaceViewModel? viewModel = null; AsyncUiCommand New(Func<object?, CancellationToken, Task<ServiceResult<CalendarWorkspaceSnapshot>>> execute, Func<object?, bool> canExecute) { var command = new AsyncUiCommand(async (parameter, token) => { viewModel!.DisplayState = CalendarWorkspaceDisplayState.Loading; UiServiceResultRouter.Apply(await execute(parameter, token), viewModel.ApplySnapshot, message => { viewModel.ErrorMessage = message; viewModel.DisplayState = CalendarWorkspaceDisplayState.PermissionDenied; }, message => { viewModel.ErrorMessage = message; viewModel.DisplayState = CalendarWorkspaceDisplayState.Error; }, () => viewModel.DisplayState = CalendarWorkspaceDisplayState.Ready); }, canExecute); adapters.Add(command); return command; } var generate = New((p, ct) => commands.GenerateAsync(commandFactories.Generate(p), ct), a => viewModel?.CanGenerate == true); var edit = New((p, ct) => commands.EditAsync(commandFactories.Edit(p), ct), a => viewModel?.CanEdit == true); var regenerate = New((p, ct) => commands.RegenerateAsync(commandFactories.Regenerate(p), ct), a => viewModel?.CanRegenerate == true); var apply = New((a, ct) => commands.ApplyAsync(commandFactories.Apply(), ct), a => viewModel?.CanApply == true); var discard = New((a, ct) => commands.DiscardAsync(commandFactories.Discard(), ct), a => viewModel?.CanDiscard == true); viewModel = new CalendarWorkspaceViewModel(generate, edit, regenerate, apply, discard); return new UiAdapterHandle<CalendarWorkspaceViewModel>(viewModel, async token => { viewModel.DisplayState = CalendarWorkspaceDisplayState.Loading; UiServiceResultRouter.Apply(await query.GetAsync(queryContext(), token), viewModel.ApplySnapshot, message => { viewModel.ErrorMessage = message; viewModel.DisplayState = CalendarWorkspaceDisplayState.PermissionDenied; }, message => { viewModel.ErrorMessage = message; viewModel.DisplayState = CalendarWorkspaceDisplayState.Error; }, () => viewModel.DisplayState = CalendarWorkspaceDisplayState.Ready); }, adapters); } }
/// <summary>
/// Only SelectSupplier receives the UI parameter; the other three builders take none, so those
/// commands drop it.
/// </summary>
public sealed record ExternalOrderUiCommandFactories(Func<object?, ProgressBoard.Application.ExternalOrder.SelectExternalSupplierCommand> SelectSupplier, Func<ProgressBoard.Application.ExternalOrder.PreviewExternalNotificationCommand> Preview, Func<ProgressBoard.Application.ExternalOrder.SendExternalNotificationCommand> Send, Func<ProgressBoard.Application.ExternalOrder.CancelQueuedExternalNotificationCommand> CancelQueued);
