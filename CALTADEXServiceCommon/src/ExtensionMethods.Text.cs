using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace CALTADEX.Service.Common
{
	public static partial class ExtensionMethods
	{
		public static bool IsNullOrEmpty(this string value, bool trim = false)
		{
			return string.IsNullOrEmpty(trim ? value?.Trim() : value);
		}

		public static bool IsIn<T>(this T value, params T[] values)
		{
			return values != null && values.Contains(value);
		}

		public static T XmlDeserialize<T>(this string xml)
		{
			using (var reader = new StringReader(xml))
				return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
		}
	}
}
