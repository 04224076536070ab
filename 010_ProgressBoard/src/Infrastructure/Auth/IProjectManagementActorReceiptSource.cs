/*
 * Reauthorizes a resolved login asynchronously, with cancellation, and yields a project management
 * actor handoff.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Channels;
using LandeRia.Wpf;
using BriveNix.Core;

namespace ProgressBoard.Infrastructure.Auth;

public interface IProjectManagementActorReceiptSource
{
    ValueTask<ProjectManagementActorHandoff> ReauthorizeAsync(
        ResolvedLogin login,
        CancellationToken cancellationToken);
}
