using CALTADEX.Service.Common;

namespace CALTADEX.Service.Common.Models
{
	/// <summary>
	/// A file of an application as the server sends it and apps.db keeps it; the *RegexPattern fields hold the wildcard paths as patterns.
	/// </summary>
	public class ApplicationFileV2
	{
		public string ApplicationFileId { get; set; }
		public string ApplicationId { get; set; }
		public string Hash { get; set; }
		public string Cert { get; set; }
		public string FullPath { get; set; }
		public string ProcessPath { get; set; }
		public string InstalledBy { get; set; }
		public long MinSize { get; set; }
		public long MaxSize { get; set; }
		public TransactionType TransactionType { get; set; } = TransactionType.Create;
		public string RelatedAppFileId { get; set; }
		public string FullPathRegexPattern { get; set; }
		public string ProcessPathRegexPattern { get; set; }
		public string InstalledByRegexPattern { get; set; }
	}
}
