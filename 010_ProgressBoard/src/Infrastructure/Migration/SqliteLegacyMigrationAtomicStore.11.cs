using System.Security.Cryptography;
using ProgressBoard.Application.Migration;
using Microsoft.Data.Sqlite;

namespace ProgressBoard.Infrastructure.Migration;

public sealed partial class SqliteLegacyMigrationAtomicStore : ILegacyMigrationAtomicCommitStore, ILegacyHierarchyAtomicCommitStore, ILegacyMigrationCommitStatusReader, ILegacyHierarchyCommitStatusReader, ILegacyMigrationTargetAuthorityReader
{
}
