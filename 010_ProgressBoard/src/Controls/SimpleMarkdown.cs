using System;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace ProgressBoard.Controls
{
    /// <summary>
    /// 発言の簡単な書式（見出し、区切り線、箇条書き、強調、コード）を描く。
    /// </summary>
    public static class SimpleMarkdown
    {
        public static FlowDocument ToFlowDocument(string markdown)
        {
            var document = new FlowDocument { PagePadding = new Thickness(0) };
            // CRLF is folded first so split lines carry no trailing CR; a null argument throws
            // here.
            var lines = markdown.Replace("\r\n", "\n").Split('\n');

            List? current = null;
            foreach (var raw in lines)
            {
                var text = raw.TrimEnd();
                // A blank line ends any open list, so items on either side of it become two
                // separate lists.
                if (string.IsNullOrWhiteSpace(text)) { current = null; continue; }

                if (text == "---")
                {
                    current = null;
                    document.Blocks.Add(new BlockUIContainer(new System.Windows.Controls.Separator()));
                    continue;
                }

                // One to three # followed by whitespace; "####" or "#text" with no space falls
                // through to a plain paragraph.
                var heading = Regex.Match(text, @"^(#{1,3})\s+(.+)$");
                if (heading.Success)
                {
                    current = null;
                    var paragraph = Inline(heading.Groups[2].Value);
                    paragraph.FontWeight = System.Windows.FontWeights.Bold;
                    // Level 1 is size 22, level 2 is 18, level 3 is 15.
                    paragraph.FontSize = heading.Groups[1].Length == 1 ? 22 : heading.Groups[1].Length == 2 ? 18 : 15;
                    document.Blocks.Add(paragraph);
                    continue;
                }

                var list = Regex.Match(text, @"^(?:-\s+|(\d+)\.\s+)(.+)$");
                if (list.Success)
                {
                    // The written number is ignored; numbered lists count from the list's own
                    // start.
                    var ordered = list.Groups[1].Success ? TextMarkerStyle.Decimal : TextMarkerStyle.Disc;
                    // A list continues only while the marker kind stays the same; switching
                    // between "-" and "1." starts a new list.
                    if (current == null || current.MarkerStyle != ordered)
                    {
                        current = new List { MarkerStyle = ordered };
                        document.Blocks.Add(current);
                    }
                    current.ListItems.Add(new ListItem(Inline(list.Groups[2].Value)));
                    continue;
                }

                current = null;
                document.Blocks.Add(Inline(text));
            }

            return document;
        }

        private static Paragraph Inline(string text)
        {
            var paragraph = new Paragraph { Margin = new Thickness(0, 4, 0, 8) };
            // **強調** か `コード` か、それ以外の文字。閉じていない * や ` も
            // そのまま文字として残します。
            foreach (Match piece in Regex.Matches(text, @"\*\*([^*]+)\*\*|`([^`]+)`|([^*`]+|[*`])"))
            {
                if (piece.Groups[1].Success) paragraph.Inlines.Add(new Bold(new Run(piece.Groups[1].Value)));
                else if (piece.Groups[2].Success)
                    paragraph.Inlines.Add(new Run(piece.Groups[2].Value) { FontFamily = new System.Windows.Media.FontFamily("Consolas"), Background = System.Windows.Media.Brushes.Gainsboro });
                else paragraph.Inlines.Add(new Run(piece.Value));
            }
            return paragraph;
        }
    }
}
