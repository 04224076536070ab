/*
 * Pairs one legacy role read for an external user with its normalized class, observation time and
 * compatibility version.
 */
using System;

namespace ProgressBoard.Application.Authorization;

public sealed record LegacyAuthRoleObservation(
    string SourceAuthority,
    string ExternalUserId,
    LegacyRoleReadResult ReadResult,
    EffectivePmUserClass NormalizedClass,
    DateTimeOffset ObservedAtUtc,
    string CompatibilityVersion);
