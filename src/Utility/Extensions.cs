using System;
using System.Collections.Generic;
using System.Globalization;

namespace DORREVEX.DF
{
    /// <summary>
    /// The string, date and collection extensions the registry service reads with.
    /// </summary>
    public static class Extensions
    {
        public static bool IsNullOrEmpty(this string value)
        {
            return string.IsNullOrEmpty(value);
        }

        public static bool IsNullOrEmptyOrWhiteSpace(this string value)
        {
            return string.IsNullOrWhiteSpace(value);
        }

        public static bool Contains(this string value, string part, StringComparison comparison)
        {
            return value.IndexOf(part, comparison) >= 0;
        }

        /// <summary>
        /// Drops the prefix once where the text starts with it.
        /// </summary>
        public static string TrimStart(this string value, string prefix)
        {
            return value.StartsWith(prefix, StringComparison.Ordinal) ? value.Substring(prefix.Length) : value;
        }

        /// <summary>
        /// Drops the suffix once where the text ends with it.
        /// </summary>
        public static string TrimEnd(this string value, string suffix, StringComparison comparison)
        {
            return value.EndsWith(suffix, comparison) ? value.Substring(0, value.Length - suffix.Length) : value;
        }

        /// <summary>
        /// The date the text gives, or null where it is no date.
        /// </summary>
        public static DateTime? ToSafeDateTime(this string value)
        {
            DateTime time;
            return DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out time) ? time : (DateTime?)null;
        }

        public static string ToDateString(this DateTime value)
        {
            return value.ToString("yyyy-MM-dd");
        }

        public static string ToSafeString(this object value)
        {
            return value == null ? string.Empty : value.ToString();
        }

        public static void ForEach<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (var item in items)
                action(item);
        }

        public static void AddRange<T>(this ICollection<T> items, IEnumerable<T> added)
        {
            foreach (var item in added)
                items.Add(item);
        }

        public static TValue GetSafeValue<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key)
        {
            TValue value;
            return dictionary.TryGetValue(key, out value) ? value : default(TValue);
        }
    }
}
