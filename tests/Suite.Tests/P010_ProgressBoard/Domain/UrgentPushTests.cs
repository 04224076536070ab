/*
 * Checks UrgentPushStore limits with a fixed clock and a file in a temporary folder. Urgent
 * requests are limited per sender and receiver per day, and pushes are limited per task. A
 * receiver holding three urgent items from different senders gets no more until one is released.
 */
using ProgressBoard;

namespace Suite.Tests.P010_ProgressBoard.Domain;

public sealed class UrgentPushTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("p010-urgent-").FullName;

    public void Dispose() => Directory.Delete(root, true);

    [Fact]
    public void UrgentAndPushStopAtTheirLimits()
    {
        var now = new DateTime(2026, 12, 14, 9, 0, 0);
        // The clock delegate pins now, so date checks do not depend on when the test runs.
        var store = new UrgentPushStore(Path.Combine(root, UrgentPushStore.FileName), () => now);

        store.AddUrgent("佐藤", "田中", "現場A", "t1", "配筋");
        // One urgent request from Sato (佐藤) to Tanaka (田中) already fills the allowance for that
        // day, so adding another throws.
        Assert.False(store.CanUrgent("佐藤", "田中", now.Date));
        Assert.Throws<InvalidOperationException>(() => store.AddUrgent("佐藤", "田中", "現場A", "t2", "型枠"));

        // A push for a due date of 2026-12-31 is refused, while pushes for 2026-12-16 go through.
        Assert.False(store.CanPush("t3", "佐藤", "鈴木", "2026-12-31", now.Date));
        store.AddPush("佐藤", "鈴木", "現場A", "t3", "検査", "2026-12-16");
        // The second push on t3 is numbered 2, and a third one throws.
        Assert.Equal(2, store.AddPush("佐藤", "鈴木", "現場A", "t3", "検査", "2026-12-16").Number);
        Assert.Throws<InvalidOperationException>(() => store.AddPush("佐藤", "鈴木", "現場A", "t3", "検査", "2026-12-16"));
    }

    [Fact]
    public void SomeoneHoldingTooManyGetsNoMore()
    {
        var now = new DateTime(2026, 12, 14, 9, 0, 0);
        var store = new UrgentPushStore(Path.Combine(root, UrgentPushStore.FileName), () => now);
        // Three different senders each send one urgent request to Tanaka.
        foreach (var sender in new[] { "a", "b", "c" }) store.AddUrgent(sender, "田中", "現場A", "t-" + sender, "x");

        Assert.True(store.抱えすぎ("田中"));
        Assert.False(store.CanUrgent("d", "田中", now.Date));
        // Releasing sender a's task returns true and frees room for sender d.
        Assert.True(store.Release("t-a", "a"));
        Assert.True(store.CanUrgent("d", "田中", now.Date));
    }
}
