/*
 * Turns a file the user picked into a pending chat attachment, either checking a PDF's header and
 * size or re-encoding a photo. For photos, FromFile checks the on-disk size, reads the bytes and
 * hands them to ChatPhotoCompressor. The compressor decodes the first frame, applies the EXIF
 * orientation, shrinks the long edge to at most 1600 px, encodes both JPEG and PNG and keeps the
 * smaller. Each failure returns null with a message prefixed by the file name. OriginalBytes
 * records the length of the file as read, not the size of the result.
 */
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ProgressBoard.Application.Chat;

/// <summary>
/// 選ばれた添付1件。写真は送信前に縮小・向き補正した JPEG/PNG を持つ。
/// </summary>
public sealed record PendingChatAttachment(
    ChatAttachmentKind Kind,
    string Name,
    string ContentType,
    byte[] Bytes,
    long OriginalBytes)
{
    /// <summary>
    /// 40 MiB limit on the photo before compression, read from file info so oversized photos are
    /// turned away without loading them.
    /// </summary>
    public const long MaxOriginalPhotoBytes = 40L * 1024 * 1024;

    public static PendingChatAttachment? FromFile(
        string path, ChatAttachmentKind kind, out string reason)
    {
        var name = Path.GetFileName(path);
        if (kind == ChatAttachmentKind.Photo)
        {
            long originalBytes;
            try { originalBytes = new FileInfo(path).Length; }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                reason = $"{name}：開けませんでした。"; return null;
            }
            // For example, a 45 MiB photo fails here, while a 30 MiB one goes on to compression.
            if (originalBytes > MaxOriginalPhotoBytes)
            {
                reason = $"{name}：写真が大きすぎます。" +
                    $"1 つ {MaxOriginalPhotoBytes / 1024 / 1024} MB までの写真を選んでください。";
                return null;
            }
        }
        byte[] data;
        try { data = System.IO.File.ReadAllBytes(path); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            reason = $"{name}：開けませんでした。"; return null;
        }
        if (data.Length == 0) { reason = $"{name}：中身が空です。"; return null; }
        if (kind == ChatAttachmentKind.Pdf)
        {
            // サニタイズはせず、持ち物の開始識別子だけ確認する。
            if (data.Length < 5 || !data.AsSpan(0, 5).SequenceEqual("%PDF-"u8))
            {
                reason = $"{name}：PDF ではありません。"; return null;
            }
            // PDFs are not re-encoded, so the raw file itself must fit the policy limit of 10 MiB.
            if (data.Length > ChatAttachmentPolicy.MaximumBytes)
            {
                reason = $"{name}：PDF は 1 つ {ChatAttachmentPolicy.MaximumBytes / 1024 / 1024} MB までです。";
                return null;
            }
            reason = "";
            return new(kind, name, "application/pdf", data, data.Length);
        }
        var compressed = ChatPhotoCompressor.Compress(data, out var compressionReason);
        if (compressed is null) { reason = $"{name}：{compressionReason}"; return null; }
        reason = "";
        // Result.Jpeg holds the PNG bytes when IsPng is set; the extension and content type follow
        // the chosen format, so "shot.bmp" becomes "shot.png" or "shot.jpg", matching the types
        // CanStage accepts.
        return compressed.IsPng
            ? new(kind, Path.ChangeExtension(name, ".png"), "image/png", compressed.Jpeg, data.Length)
            : new(kind, Path.ChangeExtension(name, ".jpg"), "image/jpeg", compressed.Jpeg, data.Length);
    }
}

/// <summary>EXIF向き補正・長辺1600px以下・JPEG品質82%へ変換する画像処理。</summary>
public static class ChatPhotoCompressor
{
    public const int LongEdge = 1600;
    public const int Quality = 82;

    public static Result? Compress(byte[] original, out string reason)
    {
        reason = "";
        try
        {
            BitmapFrame frame;
            // OnLoad decodes the pixels fully, so the frame stays usable after the stream is
            // disposed.
            using (var input = new MemoryStream(original))
                frame = BitmapDecoder.Create(
                    input,
                    BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.IgnoreColorProfile,
                    BitmapCacheOption.OnLoad).Frames[0];
            BitmapSource source = frame;
            // Defaults to 1, meaning no transform; errors while reading metadata are swallowed so
            // images without readable EXIF are still processed.
            int orientation = 1;
            try
            {
                if (frame.Metadata is BitmapMetadata metadata &&
                    metadata.GetQuery("/app1/ifd/{ushort=274}") is ushort value)
                    orientation = value;
            }
            catch (Exception) { }
            // EXIF orientations 5 and 7 and unknown values map to null and leave the image as
            // decoded.
            var rotate = orientation switch
            {
                3 => (Transform)new RotateTransform(180),
                6 => new RotateTransform(90),
                8 => new RotateTransform(270),
                2 => new ScaleTransform(-1, 1),
                4 => new ScaleTransform(1, -1),
                _ => null,
            };
            if (rotate is not null) source = new TransformedBitmap(source, rotate);
            // Example: 4000×3000 gives 1600/4000 = 0.4, producing 1600×1200; 1200×800 gives min(1,
            // 1.33) = 1, so images are never enlarged.
            var scale = Math.Min(1, (double)LongEdge / Math.Max(
                source.PixelWidth, source.PixelHeight));
            if (scale < 1)
                source = new TransformedBitmap(source, new ScaleTransform(scale, scale));
            // Any format other than Bgr24 or Bgr32 is converted to Bgr24, which drops any alpha
            // channel, before both encodings.
            if (source.Format != PixelFormats.Bgr24 && source.Format != PixelFormats.Bgr32)
                source = new FormatConvertedBitmap(
                    source, PixelFormats.Bgr24, null, 0);
            var encoder = new JpegBitmapEncoder { QualityLevel = Quality };
            encoder.Frames.Add(BitmapFrame.Create(source));
            using var output = new MemoryStream();
            encoder.Save(output);
            var jpegBytes = output.ToArray();
            // スクリーンショットは線画が多く、PNGが小さくなる場合がある。
            var pngEncoder = new PngBitmapEncoder();
            pngEncoder.Frames.Add(BitmapFrame.Create(source));
            using var pngOutput = new MemoryStream();
            pngEncoder.Save(pngOutput);
            var pngBytes = pngOutput.ToArray();
            // On equal sizes the JPEG is kept.
            var usePng = pngBytes.LongLength < jpegBytes.LongLength;
            var finalBytes = usePng ? pngBytes : jpegBytes;
            // The size limit is checked on the chosen encoding only.
            if (finalBytes.Length > ChatAttachmentPolicy.MaximumBytes)
            {
                reason = $"小さくしても {ChatAttachmentPolicy.MaximumBytes / 1024 / 1024} MB を超えます。別の写真を選んでください。";
                return null;
            }
            return new(finalBytes, source.PixelWidth, source.PixelHeight,
                original.LongLength) { IsPng = usePng };
        }
        catch (Exception e) when (
            e is NotSupportedException or System.IO.FileFormatException or
            ArgumentException or InvalidOperationException or
            System.IO.IOException or OverflowException)
        {
            reason = "写真を読めませんでした。壊れていない写真（JPEG・PNG）を選んでください。";
            return null;
        }
    }

    /// <summary>
    /// Width and Height are the pixel dimensions after orientation and scaling; Jpeg carries
    /// whichever encoding was chosen.
    /// </summary>
    public sealed record Result(
        byte[] Jpeg, int Width, int Height, long OriginalBytes)
    {
        public bool IsPng { get; init; }
    }
}
