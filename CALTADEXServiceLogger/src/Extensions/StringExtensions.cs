/*
 * Trims a string and cuts it to at most the given length, adding "..." only when text was removed
 * and asked for; null or a negative length returns the input untouched.
 */
using System;

namespace CALTADEX.Service.Logger
{
	public static class StringExtensions
	{
		public static string Truncate(this string str, int length, bool addEllipsis = false)
		{
			if (str == null || length < 0) return str;

			var trimmedString = str.Trim();
			if (trimmedString.Length < length) return trimmedString;

			var suffix = addEllipsis && trimmedString.Length > length ? "..." : string.Empty;

			var count = Math.Min(trimmedString.Length, length);
			return trimmedString.Substring(0, count) + suffix;
		}
	}
}
