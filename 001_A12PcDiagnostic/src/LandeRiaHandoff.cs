/*
 * Declares a contract that sends a request string and reports an integer status through an out
 * parameter, lists owned question entries and builds request objects, plus one constant marker
 * string.
 */
using System.Security.Cryptography;
using System.Security.Principal;

namespace A12.PcDiagnostic
{
    public interface IQuestionSender
    {
        string Send(string requestJson, out int status);
        System.Collections.Generic.List<QuestionEntry> Own();
        JalvoVo.ReleaseImproveRequest Build(string screenId, string screenName, string category, string body, string operationId, string evidenceJson);
    }

    public static class BrilevioHandoffMarker
    {
        public const string Marker = "LandeRiaHandoffReceiverV2";
    }
}
