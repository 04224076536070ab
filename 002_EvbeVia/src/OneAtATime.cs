namespace EvbeVia;

/// <summary>
/// 連打で二つ起こさないための門。入ってから <c>gap</c> の間と、出るまでの間は、次を入れません。
/// </summary>
public sealed class OneAtATime(TimeSpan gap, Func<DateTime>? utcNow = null)
{
    readonly Func<DateTime> いま = utcNow ?? (() => DateTime.UtcNow);
    DateTime? 入った;
    bool 中;

    public bool CanEnterNow => !中 && (入った is null || いま() - 入った.Value >= gap);

    public bool TryEnter()
    {
        if (!CanEnterNow) return false;
        中 = true;
        入った = いま();
        return true;
    }

    public void Exit() => 中 = false;
}
