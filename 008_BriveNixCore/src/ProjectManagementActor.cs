/*
 * Immutable records: one pairs a handoff request with its receipt, the other holds only a failure
 * code.
 */
namespace BriveNix.Core;

public sealed record ProjectManagementActorHandoff(
    ProjectManagementActorHandoffRequest Request,
    ProjectManagementActorReceipt Receipt);

public sealed record ProjectManagementActorFailure(string Code);
