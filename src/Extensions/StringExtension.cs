using System;

namespace Resto.Front.Api.RalvoRio.Extensions
{
    public static class StringExtension
    {
        /// <summary>
        /// Формируем короткую строку из str: первые и последние showCharsCount знаков через две точки, иначе str
        /// </summary>
        public static string ToShortString(this string str, int showCharsCount = 8)
        {
            // Null and "" come back unchanged instead of throwing.
            if (String.IsNullOrEmpty(str)) return str;
            // With the default 8, only strings of 18 or more characters are shortened. A
            // 20-character string becomes 8 + ".." + 8 = 18 characters.
            if (showCharsCount >= str.Length / 2 || showCharsCount <= 0) return str;
            return $"{str.Substring(0, showCharsCount)}..{str.Substring(str.Length - showCharsCount, showCharsCount)}";
        }
    }
}
