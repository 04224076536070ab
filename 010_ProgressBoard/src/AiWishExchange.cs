/*
 * Turns an assessment of a wish into reply text: either a reason with an alternative, or
 * acceptance.
 */
namespace ProgressBoard;

/// <summary>お願いの見立て。難しいときは、わけと、代わりにできることを返事に入れる。</summary>
public sealed record 見立て(bool 難しい, string わけ, string できること, string 種類)
{
    public string 返事 => 難しい
        ? $"★そのままでは難しいです。{わけ}\n\n" + $"★これならできます：「{できること}」\n\n" + "★この形でよろしければ、［この形で入れる］を押してください。"
        : "★お預かりしました。この内容で、AIの動き方に加えます。";
}
