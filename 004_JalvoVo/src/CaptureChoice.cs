/*
 * Wraps one screen image with its label: a live capture keeps the given screen name, while a file
 * pick uses the file's bare name and sets FromFile.
 */
using System.IO;

namespace JalvoVo;

/// <summary>画面 1 枚分の選択。今の画面を取り込んだものか、ファイルから選んだ画像かを持つ。</summary>
public sealed record CaptureChoice<T>(T Value, string Screen, bool FromFile)
{
  /// <summary>今の画面を取り込んで選ぶ。取り込み結果はそのまま持つ。</summary>
  public static CaptureChoice<T> Current(Func<T> capture, string screen)
  {
    return new(capture(), screen, false);
  }

  /// <summary>選んだファイルの画像を受ける。画面名にはファイル名を使う。</summary>
  public static CaptureChoice<T> File(T image, string fileName)
  {
    return new(image, Path.GetFileName(fileName), true);
  }
}
