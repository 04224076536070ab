/*
 * Lets only one user at a time run the check-then-save of resource bookings, using a single lock
 * file in a shared folder. TryAcquire keeps trying to open the file exclusively until a deadline.
 * On success it returns a Hold, whose Dispose releases the lock; on null the caller shows
 * BusyText. EquipmentCategory is a plain settings type with a fresh Id that is active by default.
 */
using System.IO;

namespace ProgressBoard.Resources;

/// <summary>
/// 車両・機材設備の予約を検査〜保存まで 1 人ずつにする鍵。
///
/// 鍵はフォルダに置いたファイル 1 つ。取れなければ動かない——呼んだ側が文（BusyText）を言って止める。
/// 文は日時を言わない（取れなかったのは「いま」であって「確かめた時」ではない）。
/// </summary>
public static class ResourceBookingGate
{
    /// <summary>鍵の名前。案件フォルダに 1 つ</summary>
    public const string FileName = "資源予約の鍵.lock";

    /// <summary>取れないとき出す文（呼んだ側が使う・日時は入れない）</summary>
    public const string BusyText =
        "ほかの人が車両・機材設備の予約を確かめています。少したってからもう一度お試しください（入力は残しています）。";

    /// <summary>
    /// 鍵を取る。待ち時間を過ぎたら null——Hold なら使って Dispose、null なら動かない。
    /// </summary>
    public static Hold? TryAcquire(string folder, TimeSpan wait)
    {
        string path = System.IO.Path.Combine(folder, FileName);
        var deadline = DateTime.UtcNow + wait;
        while (true)
        {
            try
            {
                // The folder is created on every attempt, so a missing folder does not count as a
                // failure.
                Directory.CreateDirectory(folder);
                // FileShare.None で開けた 1 人だけが鍵を持つ
                return new Hold(new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None));
            }
            catch (IOException)
            {
                // ロック中／片付け中
            }
            catch (UnauthorizedAccessException)
            {
            }
            // The deadline is checked after each attempt, so a zero wait still tries once; between
            // attempts it sleeps 100 ms.
            if (DateTime.UtcNow >= deadline) return null;
            System.Threading.Thread.Sleep(100);
        }
    }

    public sealed class Hold : IDisposable
    {
        private readonly FileStream stream;
        internal Hold(FileStream stream) { this.stream = stream; }
        public void Dispose()
        {
            // Closing the stream releases the lock, but the file itself stays. Errors on close are
            // swallowed, so disposal never throws.
            try { stream.Dispose(); }
            catch (Exception) { }
        }
    }
}

/// <summary>
/// 職員が自由に増やせる機材設備の分類（v4.6.53-1）。
/// </summary>
public sealed class EquipmentCategory
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public bool IsActive { get; set; } = true;
    public int SortOrder { get; set; }
}
