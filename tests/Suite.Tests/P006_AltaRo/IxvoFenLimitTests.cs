/*
 * Checks the per-user token limit against usage records when counting by week, with one user given
 * a personal limit.
 */
using AltaRo;

namespace Suite.Tests.P006_AltaRo;

public class IxvoFenLimitTests
{
    /// <summary>
    /// Builds the usage from (time text, user, effective tokens) rows.
    /// </summary>
    private static NwsUsage Used(params (string At, string User, int Tokens)[] rows) => new()
    {
        Records = rows.Select(r => new UsageRecord { At = r.At, User = r.User, EffectiveTokens = r.Tokens }).ToList(),
    };

    [Fact]
    public void AUserOverTheirLimitInThisPeriod_IsStopped_AndOlderUseDoesNotCount()
    {
        var now = new DateTime(2026, 12, 10, 12, 0, 0); // a Thursday
        var limit = new IxvoFenLimit { どう数える = IxvoFenLimit.区切り.週ごと, ひとりの上限 = 1000 };
        limit.人ごとの上限["sato"] = 5000;
        var usage = Used(("2026-12-07 09:00", "suzuki", 900), ("2026-12-06 09:00", "suzuki", 900), ("2026-12-08 09:00", "sato", 1200));

        // The week starts on Monday at midnight, so the row from the day before (a Sunday) falls
        // outside the period.
        Assert.Equal(new DateTime(2026, 12, 7), limit.数え始め(now));
        // The first user has 900 of 1000 in this period, so is allowed but flagged as close. The
        // other has 1200, under their personal 5000.
        var near = limit.使えますか(usage, "suzuki", now);
        Assert.True(near.使えます);
        Assert.True(near.気をつける);
        Assert.True(limit.使えますか(usage, "sato", now).使えます);

        usage.Records.Add(new UsageRecord { At = "2026-12-09 09:00", User = "suzuki", EffectiveTokens = 100 });
        // Another 100 brings the first user to exactly 1000, which stops them, so reaching the
        // limit counts as over it.
        Assert.False(limit.使えますか(usage, "suzuki", now).使えます);
        // A default limit lets the same usage through.
        Assert.True(new IxvoFenLimit().使えますか(usage, "suzuki", now).使えます);
    }
}
