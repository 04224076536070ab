/*
 * Sends a question typed on a screen to the resident AI and builds the text to show in reply.
 * SendAsync rejects empty input or a user without "PM.Ai.Use" before any call. It then adds screen
 * notes and recent exchanges through AiChatNotes and awaits the replaceable Ask delegate with the
 * fixed Instruction. After the reply it saves the exchange as draft lessons or skills and appends
 * a log entry. File errors in these note and log steps are caught, so the answer is still returned
 * with status notes added.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

namespace ProgressBoard
{
    /// <summary>画面内AIチャット送信。呼び出しは既存の常駐操作AIだけを使う。</summary>
    public static class ScreenAiSender
    {
        /// <summary>画面ヘルプへ置く常駐操作AI用の固定指示文。送信時は利用者文を取らない。</summary>
        public const string Instruction = "あなたは IXVOFEN のプロジェクト管理の案内係です。社員の質問に、日本語で、短く具体的に答えてください。【いまの画面】【画面ノート】にある画面の名前とボタンの字を使って答えてください。その画面で出来ない事は、出来ないと言い、出来る画面を案内してください。分からないことは分からないと言ってください。";

        /// <summary>送るAIを返す。問い合わせ窓ではこの一本だけを参照し、重複定義しない。</summary>
        public static Func<string, string, Task<AltaRo.IxvoFenClient.Reply>> Ask { get; set; }
            = AiGate.聞くAsync;

        /// <summary>
        /// Every path shown returns a display string: file errors in the note steps and any
        /// exception from Ask become message text.
        /// </summary>
        public static async Task<string> SendAsync(string screenId, string question)
        {
            // Null arguments become empty strings, so null input reaches the empty check instead
            // of failing on Trim.
            screenId = (screenId ?? string.Empty).Trim();
            question = (question ?? string.Empty).Trim();
            if (question.Length == 0)
            {
                return "AIへ送る内容を入力してください。";
            }
            // The empty check runs first, so an empty question asks for text even when the user
            // also lacks permission.
            if (!Permission.Has("PM.Ai.Use"))
            {
                return Permission.DeniedMessage("PM.Ai.Use") + "入力は残しています。";
            }

            // ローカルを見て訂正・禁句を添えてから、常駐AIサーバーAIへ送る
            var user = ScreenNotesProjectAiChatSender.SafeUser();
            // This default stays in place if WithContext throws before writing the out parameter,
            // so a successful reply still carries a reference line.
            var reference = "参考にした物：画面メモなし／スキル 0 件／反省点 0 件";
            string inputsent;
            try
            {
                // On IO or access errors the bare question is sent without context.
                inputsent = AiChatNotes.WithContext(screenId, question,
                    AiChatNotes.RecentExchanges(screenId, "", user, default(Guid)), out reference);
            }
            catch (Exception ex) when (ex is System.IO.IOException
                                       || ex is UnauthorizedAccessException) { inputsent = question; }
            // 送信・失敗・完了の表示はAiGateに任せる。業務データは触らない。
            AltaRo.IxvoFenClient.Reply r;
            try
            {
                // ConfigureAwait(true) resumes on the captured context, so the note and log steps
                // below run on the caller's thread.
                r = await Ask(Instruction, inputsent).ConfigureAwait(true);
            }
            catch (Exception)
            {
                // Any exception from the delegate becomes a failed Reply with empty text.
                r = new AltaRo.IxvoFenClient.Reply(false, "", "AIを利用できません。入力は残しています。");
            }
            // A failed reply with a blank Reason falls back to the fixed unavailable message.
            var outputfinal = r.Ok
                ? r.Text
                : (string.IsNullOrWhiteSpace(r.Reason) ? "AIを利用できません。入力は残しています。" : r.Reason);

            // このやり取りを、反省点・スキルの下書きとして記録する
            var time = DateTime.Now;
            // If PrepareLog fails, log stays null: SaveFromExchange gets an empty origin and the
            // append below is skipped.
            AiChatNotes.LogRef log = null;
            try
            {
                log = AiChatNotes.PrepareLog(screenId, "", user, time, default(Guid));
            }
            catch (Exception ex) when (ex is System.IO.IOException
                                       || ex is UnauthorizedAccessException
                                       || ex is ArgumentException) { }
            System.Collections.Generic.IReadOnlyList<string> skillrefs;
            try
            {
                // Only the user part of the question is saved, with empty answer text when the
                // reply failed.
                skillrefs = AiChatNotes.SaveFromExchange(screenId, ScreenNotesProjectAiChatSender.UserPart(question),
                    r.Ok ? r.Text : "", time, log?.Origin ?? "");
            }
            catch (Exception ex) when (ex is System.IO.IOException
                                        || ex is UnauthorizedAccessException)
            {
                skillrefs = new System.Collections.Generic.List<string> { "反省点・スキルを保存できませんでした" };
            }
            // ログは表示の後に残る。ここで記録できなくても答えそのものは隠さない
            try
            {
                if (log != null)
                {
                    AiChatNotes.AppendLog(log, screenId, "", Guid.Empty, user, time,
                        question, r.Ok, outputfinal, skillrefs);
                }
            }
            catch (Exception ex) when (ex is System.IO.IOException
                                        || ex is UnauthorizedAccessException)
            {
                // 記録先が壊れていても、画面に残る答えを省かない。
                skillrefs = new System.Collections.Generic.List<string>(skillrefs)
                {
                    "やりとりを記録できませんでした"
                };
            }

            // 下書きの結果を本文に添える
            var text = outputfinal;
            if (skillrefs.Count > 0)
            {
                // Distinct collapses repeated notes, e.g. ["A","A"] adds one line
                // "（A。管理者があとで確認します）".
                text += "\n（" + string.Join("／", skillrefs.Distinct()) + "。管理者があとで確認します）";
            }
            // The reference line is added only on success.
            return r.Ok ? text + "\n" + reference : text;
        }
    }
}
