/*
 * Abstract base record for the results of managing a project file's edit lease.
 */
namespace ProgressBoard.Application.File;

public abstract record ManageProjectFileEditLeaseResult;
