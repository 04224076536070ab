/*
 * Derives from IOException, so a handler that catches IOException also catches this unless it
 * catches this type first.
 */
using System.IO;

namespace ProgressBoard
{
    /// <summary>
    /// 保存データの版がこのアプリより新しく、読めなかった専用の異常。
    /// 範囲外データ・保存不能（どちらも <see cref="IOException"/>）と呼出し側で区別できるよう独自型にする。
    /// </summary>
    public sealed class DataTooNewException : IOException
    {
        public DataTooNewException(string message) : base(message)
        {
        }
    }
}
