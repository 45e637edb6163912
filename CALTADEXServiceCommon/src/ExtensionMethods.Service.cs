using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using CALTADEX.Service.Common.Models;
using Newtonsoft.Json;

namespace CALTADEX.Service.Common
{
	public static partial class ExtensionMethods
	{
		public static TimeSpan Difference(this DateTime value, DateTime other) => (value - other).Duration();

		public static bool IsBetween(this DateTime value, DateTime start, DateTime end) => value >= start && value <= end;

		public static long? ToSafeNullableLong(this object value) => value == null || value is DBNull ? (long?)null : value.ToSafeLong();

		public static DateTime? ToSafeNullableDateTime(this object value) => value == null || value is DBNull ? (DateTime?)null : value.ToSafeDateTime();

		public static Guid? ToSafeNullableGuid(this object value) => value == null || value is DBNull ? (Guid?)null : value.ToSafeGuid();

		public static bool IsNullOrEmpty(this Guid? value) => value == null || value.Value == Guid.Empty;

		/// <summary>
		/// True when the text is no file hash: empty, or all zeros.
		/// </summary>
		public static bool IsEmptyHash(this string hash) => string.IsNullOrWhiteSpace(hash) || hash.All(c => c == '0');

		public static string ToSafeLower(this string value) => (value ?? string.Empty).ToLower();

		/// <summary>
		/// The text, escaped for a JSON string when isJson.
		/// </summary>
		public static string ToSafeJsonString(this string value, bool isJson)
		{
			var text = value.ToSafeString();
			return isJson ? JsonConvert.ToString(text).Trim('"') : text;
		}

		public static string RemoveNonPrintableCharacters(this string value) => new string((value ?? string.Empty).Where(c => !char.IsControl(c)).ToArray());

		/// <summary>
		/// The address, an IPv4 address mapped into IPv6 given as IPv4.
		/// </summary>
		public static IPAddress ToCleanIPAddress(this IPAddress address) => address != null && address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address;

		public static bool IsNotIn<T>(this T value, params T[] values) => !value.IsIn(values);

		/// <summary>
		/// True when the lists do not hold the same items (in any order).
		/// </summary>
		public static bool IsDifferent<T>(this List<T> list, List<T> other)
		{
			if (list == null || other == null) return list != other;
			return list.Count != other.Count || list.Except(other).Any() || other.Except(list).Any();
		}

		public static void ClearAndAddRange<T>(this List<T> list, IEnumerable<T> items)
		{
			list.Clear();
			if (items != null) list.AddRange(items);
		}

		/// <summary>
		/// True when the value equals the pattern (no case), or matches it where the pattern holds * wildcards.
		/// </summary>
		public static bool IsMatchOrEqual(this string pattern, string value)
		{
			if (pattern == null || value == null) return pattern == value;
			return pattern.Contains("*") ? Regex.IsMatch(value, WildcardPattern(pattern), RegexOptions.IgnoreCase) : pattern.Equals(value, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// True when the value contains the pattern (no case), or matches it where the pattern holds * wildcards.
		/// </summary>
		public static bool IsMatchOrContains(this string pattern, string value)
		{
			if (pattern == null || value == null) return false;
			return pattern.Contains("*") ? Regex.IsMatch(value, WildcardPattern(pattern), RegexOptions.IgnoreCase) : value.IndexOf(pattern, StringComparison.OrdinalIgnoreCase) >= 0;
		}

		/// <summary>
		/// The storage policies in force now (enabled, not expired) that may cover the path.
		/// </summary>
		public static List<StoragePolicy> GetEnabledCache(this List<StoragePolicy> policies, string path)
		{
			return policies.Where(p => p.IsCurrentStateEnabled && p.ExpirationDate > DateTime.UtcNow && !string.IsNullOrEmpty(path)).ToList();
		}

		private static string WildcardPattern(string pattern) => "^" + Regex.Escape(pattern).Replace("\\*", ".*") + "$";
	}
}
