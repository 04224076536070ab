/*
 * Holds a user's id, display name, admin flag and company code as one immutable value.
 */
namespace ProgressBoard.Application.Share;

/// <summary>
/// Stopped is false unless the caller passes it.
/// </summary>
public sealed record ShareActor(int UserId,string DisplayName,bool IsAdmin,string CompanyCode,bool Stopped=false);
