/*
 * Holds the process-wide receipt source, which starts as the unavailable source. CreateProvider's
 * delegate reads the field on every call, so a later Configure or Clear changes the behaviour of
 * providers that already exist.
 */
using LandeRia.Wpf;
using ProgressBoard.Application.Folder;
namespace ProgressBoard.Infrastructure.Auth;
/// <summary>程序啟動設置一次；未設置即 fail closed。</summary>
public static class ProjectManagementActorReceiptSources
{private static IProjectManagementActorReceiptSource current=new UnavailableProjectManagementActorReceiptSource();
 /// <summary>
 /// Volatile.Write publishes the new source so that other threads reading through Volatile.Read see
 /// it. A null source throws instead of being stored.
 /// </summary>
 public static void Configure(IProjectManagementActorReceiptSource source)=>Volatile.Write(ref current,source??throw new ArgumentNullException(nameof(source)));
 /// <summary>
 /// Restores the initial unavailable source, after which every provider is denied.
 /// </summary>
 public static void Clear()=>Volatile.Write(ref current,new UnavailableProjectManagementActorReceiptSource());
 /// <summary>將 WPF launcher 結果接到新專案 actor 脈絡 provider；CommonLogin/LandeRia 類型留在 App。</summary>
 public static INewProjectActorContextProvider CreateProvider(ResolvedLogin login)
 {ArgumentNullException.ThrowIfNull(login);return new CommonLoginNewProjectActorContextProvider(cancellationToken=>Volatile.Read(in current).ReauthorizeAsync(login,cancellationToken));}
}
