using System.IO;

namespace CALTADEX.Service.Common.Models
{
	/// <summary>
	/// A file of the product that the service keeps up to date: the running file, its update on the server and a downloaded new copy.
	/// </summary>
	public class EvroRiaFile
	{
		public string DirectoryPath { get; }
		public string RunningFileName { get; }
		public string UpdateFileName { get; }
		public bool IsRemediator { get; }
		public string RunningFileFullPath => Path.Combine(DirectoryPath, RunningFileName);
		public bool RunningFileExist => File.Exists(RunningFileFullPath);
		public string RunningFileSha256 { get; set; }
		public string ServerFileSha256 { get; set; }
		public string TmpNewFileFullPath { get; set; }
		public string TmpNewFileSha256 { get; set; }

		public EvroRiaFile(string directoryPath, string runningFileName, string updateFileName = null, bool isRemediator = false)
		{
			DirectoryPath = directoryPath;
			RunningFileName = runningFileName;
			UpdateFileName = updateFileName ?? runningFileName;
			IsRemediator = isRemediator;
		}
	}
}
