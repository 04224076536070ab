/*
 * Converts the cell values of .xlsx and .xlsm workbooks into tab-separated text, one block per
 * sheet headed by its name, reading the package with ZIP and XML only. TryReadExcel opens the
 * archive once and loads the shared-string table first, because string cells refer to it by index.
 * It then walks the sheets in workbook order from SheetsOf and turns each row into a line with
 * ColumnIndex and CellText. Output stops once the text passes maxLength, and I/O, access, ZIP and
 * XML errors become a problem message with a false result.
 */
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace ProgressBoard.Views.Ai;

/// <summary>
/// Excelの通常ブック（.xlsx / .xlsm）を取り出す。.NETに同梱のZIPとXMLだけで読む。
/// 見える表を、見えている順序のままTSVに並べ直すのが目的であり、数式の再計算や
/// 書式の解釈はしない。値・文字の取り出しだけを行う。
/// </summary>
public static class AiWorkspaceDocumentText
{
    private static readonly XNamespace Main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    private static readonly XNamespace Rel  = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    private static readonly XNamespace PackageRel = "http://schemas.openxmlformats.org/package/2006/relationships";

    /// <summary>拡張子がExcelの通常ブックか。古い .xls と、バイナリ形式の .xlsb はここでは扱わない。</summary>
    public static bool IsExcel(string path)
    {
        // GetExtension returns an empty string for a path without an extension, so that path is
        // not treated as Excel; lowering makes ".XLSX" match.
        var ext = Path.GetExtension(path).ToLowerInvariant();
        return ext is ".xlsx" or ".xlsm";
    }

    /// <summary>シートごとに「【シート名】」を見出しにしたTSVを作る。</summary>
    public static bool TryReadExcel(string path, int maxLength, out string text, out string problem)
    {
        text = "";
        problem = "";
        try
        {
            // The archive must stay open for the whole loop, because SheetsOf is lazy and opens
            // workbook entries while it is being enumerated.
            using var zip = ZipFile.OpenRead(path);
            var shared = ReadSharedStrings(zip);
            var sb = new StringBuilder();
            foreach (var (name, partName) in SheetsOf(zip))
            {
                var entry = zip.GetEntry(partName);
                // A sheet whose part is missing is skipped without writing its heading.
                if (entry is null) continue;
                sb.AppendLine($"【{name}】");
                using var stream = entry.Open();
                var doc = XDocument.Load(stream);
                foreach (var row in doc.Descendants(Main + "row"))
                {
                    // 値が入った最後のセルより右に出る空列は詰める
                    var cells = new List<string>();
                    foreach (var c in row.Elements(Main + "c"))
                    {
                        // 省かれた空セルの分だけ列位置を合わせる
                        var col = ColumnIndex((string?)c.Attribute("r")) ?? cells.Count;
                        while (cells.Count < col) cells.Add("");
                        cells.Add(CellText(c, shared));
                    }
                    while (cells.Count > 0 && cells[^1].Length == 0) cells.RemoveAt(cells.Count - 1);
                    if (cells.Count == 0) continue;
                    sb.AppendLine(string.Join("\t", cells));
                    // The length is checked after a row is appended, so the builder can pass
                    // maxLength by up to one row; this break and the one below stop every
                    // remaining sheet.
                    if (sb.Length > maxLength) break;
                }
                if (sb.Length > maxLength) break;
            }
            // Sheet headings count as text, so the result is empty only when no sheet part was
            // read.
            var result = sb.ToString().TrimEnd();
            if (result.Length == 0)
            {
                problem = "Excelに文字がありませんでした";
                return false;
            }
            // With maxLength 100 and a 130-character result, the first 100 characters are kept and
            // the marker is added after them, so the returned text is longer than maxLength.
            text = result.Length > maxLength ? result[..maxLength] + "…（以下略）" : result;
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or XmlException)
        {
            // Only the filtered exception types end here; any other exception leaves the method.
            problem = "Excelの中身を読めませんでした（開いたままか、壊れているかもしれません）";
            return false;
        }
    }

    /// <summary>文字列データの表。多くの値がここに集まるため、セルは番号でここを引く。</summary>
    private static List<string> ReadSharedStrings(ZipArchive zip)
    {
        var list = new List<string>();
        var entry = zip.GetEntry("xl/sharedStrings.xml");
        // A workbook without this part yields an empty list, so every "s" cell then reads as "".
        if (entry is null) return list;
        using var stream = entry.Open();
        var doc = XDocument.Load(stream);
        foreach (var si in doc.Root?.Elements(Main + "si") ?? Enumerable.Empty<XElement>())
            // 書式付きの文字では1セルが複数の <t> に分かれ、<si> の中には振り仮名用の <rPh> が入ることもある
            list.Add(string.Concat(si.Descendants(Main + "t")
                .Where(t => t.Parent?.Name != Main + "rPh").Select(t => t.Value)));
        return list;
    }

    /// <summary>ブックに並んでいるシートを、左から並んでいる順で返す。名前と取り出し口だけを取り、本体は開かない。</summary>
    private static IEnumerable<(string Name, string PartName)> SheetsOf(ZipArchive zip)
    {
        var bookEntry = zip.GetEntry("xl/workbook.xml");
        var relEntry = zip.GetEntry("xl/_rels/workbook.xml.rels");
        // 正規の経路が読めないブックは、シートの並びだけで代用する
        if (bookEntry is null || relEntry is null)
        {
            foreach (var e in zip.Entries
                .Where(e => e.FullName.StartsWith("xl/worksheets/sheet", StringComparison.OrdinalIgnoreCase))
                .OrderBy(e => e.FullName, StringComparer.Ordinal))
                yield return (Path.GetFileNameWithoutExtension(e.FullName), e.FullName);
            yield break;
        }
        XDocument book, rels;
        using (var stream = bookEntry.Open()) book = XDocument.Load(stream);
        using (var stream = relEntry.Open()) rels = XDocument.Load(stream);
        // Maps each relationship Id to its Target; a missing attribute becomes "".
        var map = rels.Root?.Elements(PackageRel + "Relationship")
            .ToDictionary(r => (string)r.Attribute("Id") ?? "", r => (string)r.Attribute("Target") ?? "") ?? [];
        foreach (var sheet in book.Descendants(Main + "sheet"))
        {
            var id = (string?)sheet.Attribute(Rel + "id") ?? "";
            // A sheet without a matching relationship, or with an empty target, is skipped.
            if (!map.TryGetValue(id, out var target) || target.Length == 0) continue;
            // 関係の先は、ブック（xl/）からの相対か、パッケージの根からの絶対か、どちらでも書ける
            var part = target.StartsWith('/') ? target.TrimStart('/') : "xl/" + target;
            yield return ((string?)sheet.Attribute("name") ?? part, part);
        }
    }

    /// <summary>セル参照（例: "C5"）の列を0始まりの番号にする。参照が無ければ null。</summary>
    private static int? ColumnIndex(string? reference)
    {
        // Letters are read as a base-26 number with digits 1 to 26 until the first non-letter:
        // "C5" gives 3, so the result is 2, and "AB12" gives 1*26+2=28, so the result is 27.
        if (string.IsNullOrEmpty(reference)) return null;
        var n = 0;
        foreach (var ch in reference)
        {
            if (ch is >= 'A' and <= 'Z') n = n * 26 + (ch - 'A' + 1);
            else if (ch is >= 'a' and <= 'z') n = n * 26 + (ch - 'a' + 1);
            else break;
        }
        // A reference that starts with a digit leaves n at 0 and returns null.
        return n == 0 ? null : n - 1;
    }

    /// <summary>セルの値を文字にする。数はブックに書かれたままの表記で返し、真偽は TRUE/FALSE に直す。</summary>
    private static string CellText(XElement cell, List<string> shared)
    {
        // A cell without a type attribute holds a number, which falls through to the raw value
        // below.
        var t = (string?)cell.Attribute("t") ?? "";
        if (t == "inlineStr")
            return string.Concat(cell.Descendants(Main + "t").Select(x => x.Value));
        var v = cell.Element(Main + "v")?.Value ?? "";
        return t switch
        {
            "s" => int.TryParse(v, out var i) && i >= 0 && i < shared.Count ? shared[i] : "",
            "b" => v == "1" ? "TRUE" : "FALSE",
            _ => v,
        };
    }
}
