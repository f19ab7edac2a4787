/*
 * Small helpers for comparing, trimming and parsing strings, adding distinct list items, checking
 * a type's interfaces and formatting bytes as hex.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Leader.Services
{
    /// <summary> 文字列・コレクション・型のエクステンション </summary>
    public static class Extensions
    {
        public static bool IsEquals(this string s, string other, bool ignoreCase)
            => string.Equals(s, other, ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);

        /// <summary> 前後の空白を除く (null は null のまま、emptyToNull なら空は null) </summary>
        public static string Trim(this string s, bool emptyToNull)
        {
            s = s?.Trim();
            // Whitespace-only input becomes "" and then null when emptyToNull is set; null input
            // stays null either way.
            return emptyToNull && s?.Length == 0 ? null : s;
        }

        /// <summary> 数値なら value に入れて true </summary>
        public static bool ToInt32(this string s, ref int value)
        {
            // On failure value is left as it was, so a preset default survives a bad or null
            // string.
            if (!int.TryParse(s?.Trim(), out var n))
                return false;
            value = n;
            return true;
        }

        /// <summary> 無ければ追加 </summary>
        public static bool AddOnce<T>(this List<T> list, T item)
        {
            if (list.Contains(item))
                return false;
            list.Add(item);
            return true;
        }

        public static bool HasInterface<T>(this Type type) => type.GetInterfaces().Contains(typeof(T));

        /// <summary>
        /// The hex is uppercase with no separators, so {0x0A, 0xFF} gives "0AFF".
        /// </summary>
        public static string ToHexString(this byte[] bytes) => bytes == null ? null : Convert.ToHexString(bytes);
    }
}
