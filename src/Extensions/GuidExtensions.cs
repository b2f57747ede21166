using System;

namespace Resto.Front.Api.RalvoRio.Extensions
{
    public static class GuidExtensions
    {
        /// <summary>
        /// Формируем сокращённую строку из ID: первые и последние showCharsCount знаков через две точки, иначе полный ID
        /// </summary>
        public static string ToTrimString(this Guid orderId, int showCharsCount = 4)
        {
            var stringId = orderId.ToString();
            // Guid.ToString() gives 36 characters, so only counts 1–17 shorten. With 4:
            // "1b2c..a9f0". A count of 18 or more, zero or negative returns the full id.
            if (showCharsCount >= stringId.Length / 2 || showCharsCount <= 0) return stringId;
            return $"{stringId.Substring(0, showCharsCount)}..{stringId.Substring(stringId.Length - showCharsCount, showCharsCount)}";
        }
    }
}
