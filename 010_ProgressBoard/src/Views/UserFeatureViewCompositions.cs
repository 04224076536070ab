/*
 * Turns feature query and command services into disposable view objects. Each Create method
 * rejects null required arguments, asks the matching UI adapter factory for a handle, and pairs
 * that handle with a panel or window built on the handle's view model. Optional callbacks pass
 * through unchanged. The calendar, NotebookLM and AI views share one disposal pattern: a flag
 * flipped once with Interlocked.Exchange, so only the first Dispose releases the handle, and a
 * guard that makes every member throw ObjectDisposedException afterwards. The external-order view
 * instead owns an active host and releases it asynchronously.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ProgressBoard.Application.Ai;
using ProgressBoard.Application.Calendar;
using ProgressBoard.Application.Common;
using ProgressBoard.Application.NotebookLm;
using ProgressBoard.Application.UiAdapters;
using ProgressBoard.ViewModels.Ai;
using ProgressBoard.ViewModels.Calendar;
using ProgressBoard.ViewModels.NotebookLm;
using ProgressBoard.Views.Ai;
using ProgressBoard.Views.Calendar;
using ProgressBoard.Views.ExternalOrder;
using ProgressBoard.Views.NotebookLm;

namespace ProgressBoard.Views;

public static class UserFeatureViewCompositions
{
    public static CalendarFeatureView CreateCalendar(
        ICalendarWorkspaceQuery query,
        ICalendarWorkspaceCommands commands,
        Func<QueryContext> context,
        CalendarUiCommandFactories factories)
    {
        // Arguments are checked in the order query, commands, context, factories. The first null
        // throws ArgumentNullException before the adapter factory runs.
        var handle = CalendarUiAdapterFactory.Create(
            query ?? throw new ArgumentNullException(nameof(query)),
            commands ?? throw new ArgumentNullException(nameof(commands)),
            context ?? throw new ArgumentNullException(nameof(context)),
            factories ?? throw new ArgumentNullException(nameof(factories)));
        // The panel is built from the handle's own view model, so the handle and the panel present
        // the same instance.
        return new CalendarFeatureView(handle,
            new CalendarProposalPanel(handle.ViewModel));
    }

    public static NotebookLmFeatureView CreateNotebookLm(
        INotebookLmIntegrationQuery query,
        INotebookLmIntegrationCommands commands,
        Func<QueryContext> context,
        NotebookLmUiCommandFactories factories,
        Action<IReadOnlyList<NotebookLmSourcePreviewItem>>? previewReady = null,
        Action<NotebookLmManifestView>? manifestReady = null,
        Action<NotebookLmLaunchDescriptor>? launchReady = null)
    {
        var handle = NotebookLmUiAdapterFactory.Create(
            query ?? throw new ArgumentNullException(nameof(query)),
            commands ?? throw new ArgumentNullException(nameof(commands)),
            context ?? throw new ArgumentNullException(nameof(context)),
            factories ?? throw new ArgumentNullException(nameof(factories)),
            previewReady, manifestReady, launchReady);
        return new NotebookLmFeatureView(handle,
            new NotebookLmPanel(handle.ViewModel));
    }

    public static AiFeatureView CreateAiWorkspace(
        IAiWorkspaceQuery query,
        IAiWorkspaceCommands commands,
        Func<QueryContext> context,
        AiWorkspaceUiCommandFactories factories,
        Action close,
        Action<ReadOnlyMemory<byte>>? downloadReady = null,
        Action<string>? copyReady = null)
    {
        var handle = AiWorkspaceUiAdapterFactory.Create(
            query ?? throw new ArgumentNullException(nameof(query)),
            commands ?? throw new ArgumentNullException(nameof(commands)),
            context ?? throw new ArgumentNullException(nameof(context)),
            factories ?? throw new ArgumentNullException(nameof(factories)),
            close ?? throw new ArgumentNullException(nameof(close)),
            downloadReady, copyReady);
        // Here the view is a window rather than a panel. The close action is required, while
        // downloadReady and copyReady may be null.
        return new AiFeatureView(handle,
            new AiWorkspaceWindow(handle.ViewModel));
    }

    /// <summary>
    /// Creates the external-order feature view. The returned view takes over
    /// the active host and disposes it.
    /// </summary>
    public static ExternalOrderFeatureView CreateExternalOrder(
        ExternalOrderPanelHostActive active) =>
        new(active ?? throw new ArgumentNullException(nameof(active)));
}

public sealed class CalendarFeatureView : IDisposable
{
    /// <summary>
    /// Owned handle; Dispose releases only this, not the panel.
    /// </summary>
    private UiAdapterHandle<CalendarWorkspaceViewModel> handle;
    private CalendarProposalPanel panel;
    /// <summary>
    /// Holds 0 while the view is live and 1 once Dispose has run. It is an int so that Interlocked
    /// and Volatile can operate on it.
    /// </summary>
    private int disposed;

    public CalendarFeatureView(
        UiAdapterHandle<CalendarWorkspaceViewModel> handle,
        CalendarProposalPanel panel)
    {
        this.handle = handle;
        this.panel = panel;
    }

    public CalendarProposalPanel Panel => Active(panel);
    /// <summary>
    /// The argument handle.ViewModel is evaluated before Active checks the flag, so the handle is
    /// read first and the exception follows.
    /// </summary>
    public CalendarWorkspaceViewModel ViewModel =>
        Active(handle.ViewModel);

    public Task LoadAsync(CancellationToken ct) =>
        Active(handle).LoadAsync(ct);

    public void Dispose()
    {
        // Exchange returns the previous value, so only the call that flips the flag from 0 to 1
        // disposes the handle. Repeated or concurrent calls do nothing.
        if (Interlocked.Exchange(ref disposed, 1) == 0)
        {
            handle.Dispose();
        }
    }

    private T Active<T>(T value)
    {
        // Volatile.Read makes a flag set on another thread visible here. Once the flag is set,
        // every property and LoadAsync throws.
        if (Volatile.Read(in disposed) != 0)
        {
            throw new ObjectDisposedException(nameof(CalendarFeatureView));
        }

        return value;
    }
}

/// <summary>
/// Same ownership and disposal pattern as CalendarFeatureView, wrapped around the NotebookLM panel.
/// </summary>
public sealed class NotebookLmFeatureView : IDisposable
{
    private UiAdapterHandle<NotebookLmPanelViewModel> handle;
    private NotebookLmPanel panel;
    private int disposed;

    public NotebookLmFeatureView(
        UiAdapterHandle<NotebookLmPanelViewModel> handle,
        NotebookLmPanel panel)
    {
        this.handle = handle;
        this.panel = panel;
    }

    public NotebookLmPanel Panel => Active(panel);
    public NotebookLmPanelViewModel ViewModel =>
        Active(handle.ViewModel);

    public Task LoadAsync(CancellationToken ct) =>
        Active(handle).LoadAsync(ct);

    public void Dispose()
    {
        if (Interlocked.Exchange(ref disposed, 1) == 0)
        {
            handle.Dispose();
        }
    }

    private T Active<T>(T value)
    {
        if (Volatile.Read(in disposed) != 0)
        {
            throw new ObjectDisposedException(nameof(NotebookLmFeatureView));
        }

        return value;
    }
}

/// <summary>
/// Same pattern again, but holding a window instead of a panel.
/// </summary>
public sealed class AiFeatureView : IDisposable
{
    private UiAdapterHandle<AiWorkspaceViewModel> handle;
    private AiWorkspaceWindow window;
    private int disposed;

    public AiFeatureView(
        UiAdapterHandle<AiWorkspaceViewModel> handle,
        AiWorkspaceWindow window)
    {
        this.handle = handle;
        this.window = window;
    }

    public AiWorkspaceWindow Window => Active(window);
    public AiWorkspaceViewModel ViewModel => Active(handle.ViewModel);

    public Task LoadAsync(CancellationToken ct) =>
        Active(handle).LoadAsync(ct);

    public void Dispose()
    {
        if (Interlocked.Exchange(ref disposed, 1) == 0)
        {
            handle.Dispose();
        }
    }

    private T Active<T>(T value)
    {
        if (Volatile.Read(in disposed) != 0)
        {
            throw new ObjectDisposedException(nameof(AiFeatureView));
        }

        return value;
    }
}

/// <summary>
/// Owner of the active external-order host. Disposing the view disposes the
/// host once.
/// </summary>
public sealed class ExternalOrderFeatureView : IAsyncDisposable
{
    /// <summary>
    /// Readonly reference to the host that this view disposes.
    /// </summary>
    private readonly ExternalOrderPanelHostActive active;
    private int disposed;

    /// <summary>
    /// The constructor is internal, so outside code obtains instances through
    /// UserFeatureViewCompositions.CreateExternalOrder.
    /// </summary>
    internal ExternalOrderFeatureView(ExternalOrderPanelHostActive active) =>
        this.active = active;

    public ExternalOrderPanel Panel => Active().Runtime.Panel;

    /// <summary>
    /// Unlike the other views, the query context is supplied on each load, and the call goes
    /// straight to the host's panel.
    /// </summary>
    public Task LoadAsync(QueryContext context, CancellationToken ct) =>
        Active().Runtime.Panel.LoadAsync(context, ct);

    public async ValueTask DisposeAsync()
    {
        // The flag is set before the host is awaited, so members throw as soon as disposal starts.
        // A second call returns without awaiting anything.
        if (Interlocked.Exchange(ref disposed, 1) == 0)
        {
            await active.DisposeAsync();
        }
    }

    private ExternalOrderPanelHostActive Active()
    {
        if (Volatile.Read(in disposed) != 0)
        {
            throw new ObjectDisposedException(
                nameof(ExternalOrderFeatureView));
        }

        return active;
    }
}
