using System;
using System.Collections.Generic;

namespace CALTADEX.Service.Common.Models
{
	/// <summary>
	/// A file that runs or is run (a process or its parent) as the policies look it up.
	/// </summary>
	public class ExecutableObject
	{
		public string FullPath { get; set; }
		public string Path { get; set; }
		public string Hash { get; set; }
		public string Sha256 { get; set; }
		public string Username { get; set; }
		public string DeviceType { get; set; }
		public string ApplicationId { get; set; }
		public string PolicyId { get; set; }
		public int ActionId { get; set; }
		public List<EvroRiaCert> Certificates { get; set; } = new List<EvroRiaCert>();
		public List<string> InstalledBy { get; set; } = new List<string>();
	}
}
