/*
 * Carries a confirmation token with its case, version, expiry, preview and incoming Cc for a
 * manual send.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace PrineRel;

public sealed record ManualSendConfirmation(
    string ConfirmationToken,
    string CaseId,
    string ExpectedVersion,
    string ExpiresAtUtc,
    OutboundMailPreview Preview,
    string IncomingCc);
