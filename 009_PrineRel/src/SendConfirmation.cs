/*
 * Request records carrying an expected version string, one also wrapping mail input.
 */
namespace PrineRel;

public sealed record SendConfirmationRequest(string ExpectedVersion);

public sealed record UpdateNewMailInput(string ExpectedVersion, NewMailInput Mail);
