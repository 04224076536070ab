/*
 * Building the project-creation runtime yields either a not-ready result with a code and message,
 * or a ready one exposing service, store and repository and owning a grant.
 */
using ProgressBoard.Application.Project;

namespace ProgressBoard.Infrastructure.Project;

public abstract record ProjectCreationRuntimeResult;
public sealed record ProjectCreationRuntimeNotReady(string Code, string SafeMessage) : ProjectCreationRuntimeResult;
public sealed record ProjectCreationRuntimeReady : ProjectCreationRuntimeResult, IAsyncDisposable
{
    private readonly IProjectAuthorityStoreGrant grant;

    /// <summary>
    /// Internal, so only this assembly can create a ready result.
    /// </summary>
    internal ProjectCreationRuntimeReady(
        CreateProjectBasicInfoService service,
        SqliteProjectCreationAuthorityStore selections,
        SqliteProjectBasicInfoRepository repository,
        IProjectAuthorityStoreGrant grant)
    {
        Service = service;
        Selections = selections;
        Repository = repository;
        this.grant = grant;
    }

    public CreateProjectBasicInfoService Service { get; }
    public SqliteProjectCreationAuthorityStore Selections { get; }
    public SqliteProjectBasicInfoRepository Repository { get; }

    /// <summary>
    /// Disposal releases only the grant; the service, store and repository are not disposed here.
    /// </summary>
    public ValueTask DisposeAsync() => grant.DisposeAsync();
}
