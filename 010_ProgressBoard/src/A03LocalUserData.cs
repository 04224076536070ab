/*
 * Chooses the base folder for local data: the test variable's folder when it is set and non-empty,
 * otherwise the user's local application data folder.
 */
namespace ProgressBoard;

/// <summary>ローカルのデータの置き場所を1か所で決める。</summary>
public static class A03LocalUserData
{
    /// <summary>試験用。この環境変数が設定されている時だけ、そのフォルダを使う
    /// （通常起動では設定されない）。</summary>
    public const string TestLocalVariable = "IXVOFEN_TEST_LOCAL";

    public static string Root()
    {
        var testDirectory = Environment.GetEnvironmentVariable(TestLocalVariable);
        return !string.IsNullOrEmpty(testDirectory) ? testDirectory : Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    }
}
