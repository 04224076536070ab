/*
 * Lists two chat attachment kinds; Photo is the default.
 */
namespace ProgressBoard.Application.Chat
{
    public enum ChatAttachmentKind
    {
        Photo,
        Pdf
    }
}
