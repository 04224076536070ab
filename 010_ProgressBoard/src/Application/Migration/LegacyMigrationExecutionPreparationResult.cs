/*
 * Declares the abstract base record for the outcomes of migration execution preparation.
 */
namespace ProgressBoard.Application.Migration;

public abstract record LegacyMigrationExecutionPreparationResult;
