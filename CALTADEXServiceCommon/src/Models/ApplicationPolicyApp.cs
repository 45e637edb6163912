using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace CALTADEX.Service.Common.Models
{
	/// <summary>
	/// An application of the application policies known by its executable paths (wildcards allowed) and, when given, certificate thumbprints.
	/// </summary>
	public class ApplicationPolicyApp
	{
		public string ApplicationId { get; set; }
		public List<string> ExePaths { get; set; } = new List<string>();
		public List<string> Thumbprints { get; set; } = new List<string>();

		public bool IsExePathMatch(string path, string thumbprint = null)
		{
			if (string.IsNullOrEmpty(path)) return false;
			if (Thumbprints.Count > 0 && !Thumbprints.Contains(thumbprint ?? string.Empty, StringComparer.OrdinalIgnoreCase)) return false;
			return ExePaths.Any(p => Regex.IsMatch(path, "^" + Regex.Escape(p).Replace("\\*", ".*") + "$", RegexOptions.IgnoreCase));
		}
	}
}
