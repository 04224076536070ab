/*
 * Token, owner id, and the issue and expiry times of one session.
 */
namespace LandeRia;

public sealed record LoginSession(
    string Token,
    int UserId,
    DateTime CreatedAt,
    DateTime ExpiresAt);
