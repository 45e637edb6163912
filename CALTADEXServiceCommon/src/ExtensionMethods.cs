using System;
using System.Linq;

namespace CALTADEX.Service.Common
{
	/// <summary>
	/// Conversions that give a default value instead of throwing (null, DBNull or text that does not parse).
	/// </summary>
	public static partial class ExtensionMethods
	{
		public static string ToSafeString(this object value)
		{
			return value == null || value is DBNull ? string.Empty : value.ToString();
		}

		public static int ToSafeInt(this object value)
		{
			if (value is int i) return i;
			if (value is bool b) return b ? 1 : 0;
			if (value is IConvertible && !(value is string))
			{
				try { return Convert.ToInt32(value); } catch { return 0; }
			}
			return int.TryParse(value.ToSafeString().Trim(), out var result) ? result : 0;
		}

		public static long ToSafeLong(this object value)
		{
			if (value is long l) return l;
			if (value is bool b) return b ? 1 : 0;
			if (value is IConvertible && !(value is string))
			{
				try { return Convert.ToInt64(value); } catch { return 0; }
			}
			return long.TryParse(value.ToSafeString().Trim(), out var result) ? result : 0;
		}

		public static bool ToSafeBool(this object value)
		{
			if (value is bool b) return b;
			var text = value.ToSafeString().Trim();
			if (bool.TryParse(text, out var result)) return result;
			return long.TryParse(text, out var number) && number != 0;
		}

		public static Guid ToSafeGuid(this object value)
		{
			if (value is Guid g) return g;
			return Guid.TryParse(value.ToSafeString().Trim(), out var result) ? result : Guid.Empty;
		}

		public static DateTime ToSafeDateTime(this object value)
		{
			if (value is DateTime d) return d;
			return DateTime.TryParse(value.ToSafeString().Trim(), out var result) ? result : DateTime.MinValue;
		}

		/// <summary>
		/// True when the text is no SHA-256: empty, or all zeros.
		/// </summary>
		public static bool IsEmptySha256(this string sha256)
		{
			return string.IsNullOrWhiteSpace(sha256) || sha256.All(c => c == '0');
		}

		public static bool IsEmptyGuid(this Guid guid)
		{
			return guid == Guid.Empty;
		}
	}
}
