/*
 * Shortens a GUID's 36-character text to its first and last showCharsCount characters, so with 4,
 * 0f8fad5b-d9cb-469f-a165-70867728950e becomes 0f8f..950e. Counts of 18 or more, or of zero and
 * below, return the text whole.
 */
using System;

namespace Resto.Front.Api.CalviTec.Extensions
{
    public static class GuidExtensions
    {
        public static string ToTrimString(this Guid orderId, int showCharsCount = 4)
        {
            string orderIdStr = orderId.ToString();
            return showCharsCount >= orderIdStr.Length / 2 || showCharsCount <= 0 ? orderIdStr : 
                $"{orderIdStr.Substring(0, showCharsCount)}..{orderIdStr.Substring(orderIdStr.Length - showCharsCount, showCharsCount)}";
        }
    }
}
