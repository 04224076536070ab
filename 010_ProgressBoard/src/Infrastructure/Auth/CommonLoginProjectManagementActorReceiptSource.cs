/*
 * Defines where handoffs come from: a source that always yields null, so any caller is denied, and
 * a production source that passes the login to an issuer.
 */
using LandeRia.Wpf;
using BriveNix.Core;

namespace ProgressBoard.Infrastructure.Auth;

/// <summary>
/// Returning null means no handoff is available, and the provider then denies with
/// FOLDER_ACTOR_UNAVAILABLE.
/// </summary>
public interface IProjectManagementActorReceiptSource
{ValueTask<ProjectManagementActorHandoff?> ReauthorizeAsync(ResolvedLogin login,CancellationToken cancellationToken);}
/// <summary>開發/CI 與未登入路徑也必須 fail closed，不能保存永久預設 current。</summary>
public sealed class UnavailableProjectManagementActorReceiptSource():IProjectManagementActorReceiptSource
{public ValueTask<ProjectManagementActorHandoff?> ReauthorizeAsync(ResolvedLogin login,CancellationToken cancellationToken)=>ValueTask.FromResult<ProjectManagementActorHandoff?>(null);}
/// <summary>生產來源：送出前向 CommonLogin 取得一次性 snippet receipt。</summary>
public sealed class CommonLoginProjectManagementActorReceiptSource(ProjectManagementActorHandoffIssuer? issuer=null):IProjectManagementActorReceiptSource
{private readonly ProjectManagementActorHandoffIssuer issuer=issuer??new(null,null,null);
 /// <summary>
 /// Delegates directly to the issuer and adds no caching of its own, so each call asks the issuer
 /// again.
 /// </summary>
 public ValueTask<ProjectManagementActorHandoff?> ReauthorizeAsync(ResolvedLogin login,CancellationToken cancellationToken)=>issuer.IssueAsync(login,cancellationToken);}
