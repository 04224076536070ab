/*
 * Checks that a local Outlook can be reached through COM and then reads mail from it. A capability
 * probe must report support first. When an expected mailbox address is given, the probed mailbox
 * must match it. Receive runs this check on every call, then hands off to ReceiveCore and turns
 * COM failures into the adapter's unavailable error.
 */
using System;
using System.Net.Mail;
using System.Runtime.InteropServices;

namespace PrineRel
{
    /// <summary>
    /// ログイン中のWindows PC上のClassic Outlookのみを扱うローカルアダプタ。
    /// </summary>
    public sealed partial class OutlookComMailAdapter : IMailAdapter
    {
        private readonly OutlookCapabilityProbe capability;
        private readonly string expectedMailboxAddress;
        public OutlookComMailAdapter(OutlookCapabilityProbe capability = null, string expectedMailboxAddress = null) { this.capability = capability ?? new OutlookCapabilityProbe(new WindowsOutlookCapabilitySource()); this.expectedMailboxAddress = expectedMailboxAddress; }
        public string Kind { get { return "outlook-local"; } }

        public void EnsureAvailable()
        {
            var state = capability.Inspect();
            if (!state.Supported) throw new InvalidOperationException(state.Guidance);
            // An empty expected address skips this check. Once one is set, a missing probed
            // mailbox fails too.
            if (!string.IsNullOrWhiteSpace(expectedMailboxAddress) && (string.IsNullOrWhiteSpace(state.MailboxAddress) || !PartnerMailMatch.SameAddress(state.MailboxAddress, expectedMailboxAddress))) throw new InvalidOperationException("共通ログインの社員とClassic Outlookの本人メール箱が一致しません。取り込み・送信を止めました。");
            dynamic outlook = null;
            try
            {
                outlook = CreateOutlook();
            }
            catch (COMException ex)
            {
                throw Unavailable(ex);
            }
            finally
            {
                // The Outlook instance is created only to prove it starts, and it is released here
                // whether or not creation succeeded.
                Release(outlook);
            }
        }

        public IncomingMail Receive(string messageId)
        {
            EnsureAvailable();
            try
            {
                return ReceiveCore(messageId);
            }
            catch (COMException ex)
            {
                throw Unavailable(ex);
            }
        }
    }
}
