/*
 * Request records keyed by a message id, one also adding member details.
 */
namespace PrineRel;

public sealed record MemberMailRequest(string MessageId);

public sealed record RegisterMemberRequest(string MessageId, string DisplayName, string EmailAddress);
