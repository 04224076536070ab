/*
 * Turns the screen id, the screen description, the user input and an optional company policy into
 * one request string. It first checks authorization, then checks that the description is not
 * blank. These failures throw InvalidOperationException and InvalidDataException respectively.
 */
namespace PrineRel;

// セブンへ渡す相談文を作る。
public sealed class SevenRequestFactory
{
    private readonly Func<bool> isAuthorized;

    // [引数] 共通ログインの有無を確かめる関数。
    public SevenRequestFactory(Func<bool> isAuthorized)
    {
        this.isAuthorized = isAuthorized;
    }

    // [引数]
    // screenId: 今いる画面番号。
    // screenContext: ScreenContextProvider が読んだ「この画面の使い方・役割の説明」。
    // userInput: 相談の文。
    // companyPrompt: 会社管理者が設定したAIメール方針。
    // [戻り値] セブンへ送る相談文（方針・画面の説明と相談をつないだ文）
    public string Compose(string screenId, string screenContext, string userInput, string companyPrompt)
    {
        // Authorization is checked first, so a missing login is reported even when the screen
        // description is also blank.
        if (!isAuthorized())
        {
            throw new InvalidOperationException("共通ログインの確かめができません。共通ログインから開き直してください。");
        }
        if (string.IsNullOrWhiteSpace(screenContext))
        {
            throw new InvalidDataException("AI に渡す画面の説明を読めません。");
        }
        string prompt = (companyPrompt ?? "").Trim();
        // A null or whitespace-only policy gives an empty prefix, so the request starts directly
        // with the screen line.
        string policy = prompt.Length == 0
            ? ""
            : "会社管理者が設定したAIメール方針:\n" + prompt + "\n\n";
        return policy + "現在画面: " + screenId + "\n\n" +
            "画面の使い方・Skill context:\n" + screenContext + "\n\n" +
            "利用者入力:\n" + userInput;
    }
}
