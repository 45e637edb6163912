using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;

namespace Security.Tests
{
	/// <summary>
	/// Runs the API stand-in (stubs/ApiServer) on a free loopback port with a copy of its example data folder.
	/// </summary>
	internal sealed class ApiStandIn : IDisposable
	{
		internal static readonly string RepoRoot = FindRoot();
		private readonly Process _process;

		public string DataDir { get; }
		public string Url { get; }

		public ApiStandIn()
		{
			DataDir = Path.Combine(Path.GetTempPath(), "apidata" + Guid.NewGuid().ToString("N"));
			Copy(Path.Combine(RepoRoot, "stubs", "ApiServer", "data"), DataDir);
			var port = TestServer.FreePort();
			Url = $"http://127.0.0.1:{port}/";
			var exe = Path.Combine(RepoRoot, "stubs", "ApiServer", "bin", "Debug", "ApiServer.exe");
			_process = Process.Start(new ProcessStartInfo("mono", $"\"{exe}\" {port} \"{DataDir}\"") { UseShellExecute = false, RedirectStandardOutput = true });
			for (var i = 0; i < 100; i++)
			{
				try { using (var client = new WebClient()) { client.DownloadString(Url + "api/echo"); return; } }
				catch (WebException) { Thread.Sleep(100); }
			}
			throw new InvalidOperationException("API stand-in did not start");
		}

		/// <summary>What the stand-in was sent on a path (its received log), or "".</summary>
		public string Received(string path)
		{
			var file = Path.Combine(DataDir, "received", path.Trim('/') + ".log");
			return File.Exists(file) ? File.ReadAllText(file) : string.Empty;
		}

		public void Dispose()
		{
			try { _process.Kill(); } catch (InvalidOperationException) { }
			_process.Dispose();
		}

		private static void Copy(string from, string to)
		{
			Directory.CreateDirectory(to);
			foreach (var file in Directory.GetFiles(from)) File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
			foreach (var dir in Directory.GetDirectories(from)) Copy(dir, Path.Combine(to, Path.GetFileName(dir)));
		}

		private static string FindRoot()
		{
			var dir = new DirectoryInfo(Path.GetDirectoryName(typeof(ApiStandIn).Assembly.Location));
			while (dir != null && !File.Exists(Path.Combine(dir.FullName, "Security.slnx"))) dir = dir.Parent;
			return dir?.FullName;
		}
	}
}
