/*
 * Static front for the attribute master. It holds one ProjectKindMaster, created lazily from
 * built-in defaults and replaced by LoadFrom or Reload, and maps free-text kind strings onto its
 * items. Normalize turns a blank value into 未設定 and an unknown name into the fallback item's name.
 * Item then resolves that name to an item, so colour, sort order, note and the customer
 * requirement are available for any input.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ProgressBoard
{
    /// <summary>
    /// プロジェクト属性の扱いを集める処。中身は属性マスタから読む。
    /// </summary>
    public static class ProjectKind
    {
        public const string Claim = "クレーム";

        private static ProjectKindMaster? loaded;
        /// <summary>
        /// Until LoadFrom is called, Current is the built-in default master, created on first
        /// access.
        /// </summary>
        public static ProjectKindMaster Current => loaded ??= ProjectKindMaster.Default();

        public static void LoadFrom(string folder)
        {
            // LoadWithStatus replaces read or save failures with defaults; its temporary flag and
            // message are dropped here.
            loaded = ProjectKindMaster.Load(folder);
        }

        /// <summary>保存した属性を台帳から読み直す。</summary>
        public static void Reload(string folder) => LoadFrom(folder);
        /// <summary>選択肢。台帳で使う印の付いたものを並び順で返す。</summary>
        public static IReadOnlyList<string> All => Current.InUseItems.Select(x => x.Name).ToList();
        /// <summary>未知の文字は受け皿の属性に合わせる。空は「未設定」。</summary>
        public static string Normalize(string? kind)
        {
            var nullableValue = (kind ?? "").Trim();
            // 未設定 is not among the default items, so Item(null) becomes Normalize → "未設定" → Find
            // returns null → the fallback item (その他 in the defaults).
            if (nullableValue.Length == 0) return "未設定";
            return Current.Find(nullableValue)?.Name ?? Current.Fallback.Name;
        }

        private static ProjectKindItem Item(string? kind)
            => Current.Find(Normalize(kind)) ?? Current.Fallback;

        /// <summary>属性の説明。台帳から返す。</summary>
        public static string? Explain(string? kind)
        {
            var value = (kind ?? "").Trim();
            // A blank kind gets a prompt to choose one instead of the fallback item's note.
            return value.Length == 0 ? "初期設定でプロジェクト属性を選択してください。" : Item(value).Note;
        }

        /// <summary>クレームかどうか。</summary>
        public static bool IsClaim(string? kind) => string.Equals(Normalize(kind), Claim, StringComparison.Ordinal);

        /// <summary>並びの重み。クレームを一番上に出すため。台帳からの数を返す。</summary>
        public static int SortWeight(string? kind) => Item(kind).Order;

        /// <summary>属性の色。台帳の色を返す。</summary>
        public static (string Back, string Ink) Color(string? kind)
        {
            var value = Item(kind);
            return (value.Back, value.Ink);
        }
        /// <summary>顧客名の表示。お客様がいない時は「自社」と出す。</summary>
        public static string CustomerText(string? customer)
            => string.IsNullOrWhiteSpace(customer) ? "自社" : customer.Trim();
        /// <summary>顧客名が要る属性で顧客名が空なら、知らせる文を返す。</summary>
        public static string? CheckCustomer(string? kind, string? customer)
        {
            // An unknown kind is checked against the fallback item; in the defaults, その他 does not
            // need a customer, so the result is null.
            var item = Item(kind);
            if (!item.NeedsCustomer) return null;
            if (!string.IsNullOrWhiteSpace(customer)) return null;
            return "★「" + item.Name + "」なのに顧客名が入っていません。どのお客様かを入れてください。";
        }
    }
}
