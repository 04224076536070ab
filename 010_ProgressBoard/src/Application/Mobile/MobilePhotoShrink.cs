/*
 * Prepares attached bytes before sending. Sniff reads the type from leading bytes and ignores the
 * file name. PDFs pass through unchanged, and unrecognised content gives null. JPEG and PNG are
 * decoded with WPF imaging, turned by their orientation value and shrunk to a long side of 1600.
 * They are then encoded fresh into a new array, so the caller's array is never written to. Decode
 * or encode failures of the listed kinds also give null, so nothing is sent.
 */
using System.IO;
using System.Windows.Media.Imaging;

namespace ProgressBoard.Application.Mobile;

/// <summary>持ち帰りの事前整形(設計§12.7)—縮小見送りは元の大きさ(Application層。原本は改変しない)。</summary>
public static class MobilePhotoShrink
{
    /// <summary>
    /// FileName is passed through unchanged; ContentType comes from Sniff, not from the extension.
    /// </summary>
    public sealed record Prepared(byte[] Data, string FileName, string ContentType);

    public const int MaxSide = 1600;
    public const int JpegQuality = 85;

    /// <summary>中身から型を徴する(設計§12.7—拡張子で決めない)。jpeg・png・pdfのほか他は正体不明。</summary>
    public static string Sniff(byte[] d)
    {
        // Each length guard keeps short arrays from being indexed out of range before the
        // signature bytes are compared.
        if (d.Length >= 3 && d[0] == 0xFF && d[1] == 0xD8 && d[2] == 0xFF) return "image/jpeg";
        if (d.Length >= 8 && d[0] == 0x89 && d[1] == 0x50 && d[2] == 0x4E && d[3] == 0x47) return "image/png";
        if (d.Length >= 5 && d[0] == 0x25 && d[1] == 0x50 && d[2] == 0x44 && d[3] == 0x46 && d[4] == 0x2D) return "application/pdf";
        return "";   // 正体不明
    }

    /// <summary>再エンコード—ストリップ=Exifマーカーを落とす・向き=先に精算する・長辺を1600に縮める。失敗は例外。</summary>
    private static byte[] Reencode(byte[] data, string kind)
    {
        using var input = new MemoryStream(data);
        // OnLoad caches pixels at creation, so frames no longer depend on the input stream.
        var dec = BitmapDecoder.Create(input, BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.OnLoad);
        // Only the first frame is kept; any later frames are dropped.
        BitmapSource frame = dec.Frames[0];
        int orient = 1;
        try
        {
            // 向きは先に精算する(ピクセルを回す=ストリップで向きも落ちるが、明示して先に刻む)。
            if (frame.Metadata is BitmapMetadata md && md.GetQuery("/app1/ifd/{ushort=274}") is ushort o) orient = o;
        }
        catch (Exception ex) when (ex is NotSupportedException or ArgumentException or InvalidOperationException) { }
        // 3, 6 and 8 rotate 180, 90 and 270 degrees, 2 mirrors left-right and 4 flips top-bottom;
        // any other value leaves the pixels as they are.
        System.Windows.Media.Transform? rot = orient switch { 3 => new System.Windows.Media.RotateTransform(180), 6 => new System.Windows.Media.RotateTransform(90), 8 => new System.Windows.Media.RotateTransform(270), 2 => new System.Windows.Media.ScaleTransform(-1, 1), 4 => new System.Windows.Media.ScaleTransform(1, -1), _ => null };
        if (rot is not null) frame = new TransformedBitmap(frame, rot);
        // 長辺を1600以下に(拡大しない=以下なら素通し)。
        double ratio = Math.Min(1.0, (double)MaxSide / Math.Max(frame.PixelWidth, frame.PixelHeight));
        if (ratio < 1.0) frame = new TransformedBitmap(frame, new System.Windows.Media.ScaleTransform(ratio, ratio));
        BitmapEncoder enc = kind == "image/jpeg" ? new JpegBitmapEncoder { QualityLevel = JpegQuality }
            : new PngBitmapEncoder();
        // The JPEG path converts any format other than Bgr24, Bgr32 or Gray8 to Bgr24, so alpha is
        // dropped; PNG output keeps the decoded format.
        if (kind == "image/jpeg" && frame.Format != System.Windows.Media.PixelFormats.Bgr24 && frame.Format != System.Windows.Media.PixelFormats.Bgr32 && frame.Format != System.Windows.Media.PixelFormats.Gray8)
            frame = new FormatConvertedBitmap(frame, System.Windows.Media.PixelFormats.Bgr24, null, 0);
        enc.Frames.Add(BitmapFrame.Create(frame));
        using var outp = new MemoryStream();
        enc.Save(outp);
        return outp.ToArray();
    }

    /// <summary>送る前の整形。写真は再エンコードし、PDF は元のまま。正体不明・整形できない写真は null（送らない）。</summary>
    public static Prepared? Prepare(byte[] data, string fileName)
    {
        var kind = Sniff(data);
        // PDFs are returned as the same array, not a copy.
        if (kind == "application/pdf") return new Prepared(data, fileName, kind);
        if (kind.Length == 0) return null;
        // Exceptions outside the listed types are not caught and reach the caller.
        try { return new Prepared(Reencode(data, kind), fileName, kind); }
        catch (Exception ex) when (ex is NotSupportedException or FormatException or IOException
            or ArgumentException or InvalidOperationException or OverflowException) { return null; }
    }
}
