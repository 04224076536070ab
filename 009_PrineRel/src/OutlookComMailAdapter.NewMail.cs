/*
 * Both new-message paths go through NewCore: PreviewNew passes a null fingerprint and false and
 * returns the preview, while SendNewApproved passes its fingerprint and true and returns the
 * string result. SendMessage always throws instead.
 */
using System;
using System.IO;

namespace PrineRel
{
    public sealed partial class OutlookComMailAdapter : IMailAdapter
    {
        public string SendMessage(string to, string subject, string body) =>
            throw new InvalidOperationException("新規送信は宛先全員の送信前確認ができるまで使えません。");

        public OutboundMailPreview PreviewNew(
            string to, string cc, string bcc, string subject, string body) =>
            NewCore(to, cc, bcc, subject, body, null, false).Item1;

        public string SendNewApproved(
            string to, string cc, string bcc, string subject, string body, string fingerprint)
        {
            // Whitespace-only fingerprints are also rejected, before NewCore runs.
            if (string.IsNullOrWhiteSpace(fingerprint))
            {
                throw new InvalidDataException("送信確認がありません。");
            }
            return NewCore(to, cc, bcc, subject, body, fingerprint, true).Item2;
        }
    }
}
