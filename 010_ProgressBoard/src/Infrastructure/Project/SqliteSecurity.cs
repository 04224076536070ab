/*
 * Initializes the bundled SQLite native provider when the module loads, and offers helpers that
 * open a connection only if it is closed.
 */
using Microsoft.Data.Sqlite;
using SQLitePCL;
using System.Data;

namespace ProgressBoard.Infrastructure.Project;
internal static class Sqlite3McRuntime{[System.Runtime.CompilerServices.ModuleInitializer]internal static void Initialize()=>Batteries_V2.Init();}
internal static class SqliteConnectionOpen
{
 internal static void EnsureOpen(SqliteConnection connection)
 {
  // Only a Closed connection is opened; any state other than Open afterwards, such as Broken,
  // throws instead of being retried.
  if(connection.State==ConnectionState.Closed)connection.Open();
  if(connection.State!=ConnectionState.Open)throw new InvalidOperationException("SQLite connection is not open.");
 }
 internal static async ValueTask EnsureOpenAsync(SqliteConnection connection,CancellationToken cancellationToken)
 {
  if(connection.State==ConnectionState.Closed)await connection.OpenAsync(cancellationToken);
  if(connection.State!=ConnectionState.Open)throw new InvalidOperationException("SQLite connection is not open.");
 }
}
