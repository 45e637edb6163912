using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;
using GalteRo;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Security.Tests
{
	/// <summary>
	/// SolbeDor.exe started as the README starts it (mono-service; Main takes ServiceBase.Run, OnStart runs StartupWorker),
	/// in a folder and registry of its own, against the API and driver stand-ins.
	/// </summary>
	[Collection("Service")]
	public class ServiceStartTests
	{
		private const string RegisteredId = "4f1c2a7e-0b6d-4c3e-9a58-2d7e1b0c9f31";

		[Fact]
		public void RegistersWithTheGroupKeyBindsAndStopsOnSigterm()
		{
			using (var api = new ApiStandIn())
			using (var service = new ServiceRun(api.Url, ("GroupKey", "group-7")))
			{
				service.Start();
				service.WaitFor("Binding Complete");
				service.Stop();

				Assert.Contains("key=group-7", api.Received("api/ServiceRegister"));
				Assert.Contains("Service stopping", service.Output);
				var registry = service.Registry();
				Assert.Equal(RegisteredId, registry["ComputerId"]);
				Assert.Equal("local-auth-key", registry["ComputerAuthKey"]);
			}
		}

		[Fact]
		public void CheckinStoresSettingsAndPoliciesThatTheNextStartLoadsFromDisk()
		{
			using (var api = new ApiStandIn())
			using (var service = new ServiceRun(api.Url, ("GroupKey", "group-7")))
			{
				EditCheckin(api, "\"PolicyVersion\": 0", "\"PolicyVersion\": 3");
				File.WriteAllText(Path.Combine(api.DataDir, "getpolicyjson.ashx"), "[{\"PolicyId\":\"p1\",\"PolicyName\":\"Permit tools\"}]");
				service.Start();
				service.WaitFor("Binding Complete");
				service.Stop();

				var registry = service.Registry();
				Assert.Equal("3", registry["PolicyVersion"]);
				Assert.Contains("\"PolicyVersion\": 3", registry["ComputerSettingsV6"]);
				Assert.Contains("Permit tools", File.ReadAllText(Path.Combine(service.Bin, "policies.txt")));

				service.Start();
				service.WaitFor("Binding Complete");
				Assert.Contains("Policies Loaded from Disk", service.Output);
				Assert.DoesNotContain("No policies exist", service.Output);
			}
		}

		[Fact]
		public void LocalDatabasesAreCreatedBesideTheProgram()
		{
			using (var api = new ApiStandIn())
			using (var service = new ServiceRun(api.Url, ("GroupKey", "group-7")))
			{
				service.Start();
				service.WaitFor("Binding Complete");
				service.Stop();

				Assert.Contains("Core File Loaded", service.Output);
				foreach (var name in new[] { "apps.db", "cert.db", "dns.db", "nac.db", "AzureAD.db", "fileinfoV4.db", "FileInstall.db", "Ops.db", "DeniedActionQueue.db" })
				{
					using (var db = new SQLiteConnection($"Data Source={Path.Combine(service.Bin, name)};Version=3;FailIfMissing=True;"))
					using (var cmd = db.CreateCommand())
					{
						db.Open();
						cmd.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table';";
						Assert.True(Convert.ToInt32(cmd.ExecuteScalar()) > 0, name);
					}
				}
			}
		}

		[Fact]
		public void StartDownloadsAFileWhoseHashDiffersToItsTmpName()
		{
			using (var api = new ApiStandIn())
			using (var service = new ServiceRun(api.Url, ("GroupKey", "group-7")))
			{
				var version = typeof(SolbeDor.SolbeDor).Assembly.GetName().Version;
				var cpu = RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant();
				var running = Path.Combine(api.DataDir, "repository", $"{version.Major}.{version.Minor}", cpu);
				var update = Path.Combine(api.DataDir, "repository", "9.1", cpu);
				Directory.CreateDirectory(running);
				Directory.CreateDirectory(update);
				File.Copy(Path.Combine(service.Bin, "CALTADEX.Service.Logger.dll"), Path.Combine(running, "CALTADEX.Service.Logger.dll"));
				File.WriteAllText(Path.Combine(update, "SolbeDor.exe"), "SolbeDor build 9.1");
				EditCheckin(api, "\"ShouldRestart\"", "\"UpdatePath\": \"9.1\", \"ShouldRestart\"");

				service.Start();
				service.WaitFor("Binding Complete");

				Assert.Equal("SolbeDor build 9.1", File.ReadAllText(Path.Combine(service.Bin, "tltmpnewSolbeDor_exe.tmp")));
				Assert.Equal(File.ReadAllBytes(Path.Combine(ApiStandIn.RepoRoot, "GalteRo", "bin", "Debug", "SolbeDor.exe")), File.ReadAllBytes(Path.Combine(service.Bin, "SolbeDor.exe")));
			}
		}

		[Fact]
		public void UnreachableApiServerIsLoggedAndTheServiceRunsOn()
		{
			using (var service = new ServiceRun($"http://127.0.0.1:{TestServer.FreePort()}/", ("ComputerId", RegisteredId), ("ComputerAuthKey", "local-auth-key")))
			{
				service.Start();
				service.WaitFor("Binding Complete");
				service.WaitFor("Starting Create RiskCenter Named Pipe");

				Assert.Contains("Tasks.ServiceCheckin", service.Output);
				Assert.Contains("Connection refused", service.Output);
				Assert.False(service.HasExited);
			}
		}

		[Fact]
		public void BaselineOnStartupUploadsABaselineActionPerExecutableOfTheDriveOutsideTheExclusions()
		{
			using (var api = new ApiStandIn())
			using (var service = new ServiceRun(api.Url, ("GroupKey", "group-7")))
			{
				EditCheckin(api, "\"Products\": []", "\"Products\": [\"ApplicationAudit\"]");
				EditCheckin(api, "\"Options\": []", "\"Options\": [\"BaselineOnStartup\"]");
				File.WriteAllText(Path.Combine(api.DataDir, "getpolicyjson.ashx"), "[" + string.Join(",", Enumerable.Range(1, 5).Select(i => $"{{\"PolicyId\":\"p{i}\"}}")) + "]");
				File.WriteAllText(Path.Combine(api.DataDir, "api", "BaselineExclusion.json"), "[\"*\\\\tools\\\\skip*\"]");
				// With no drive from WMI the baseline walks c:\, which Mono (MONO_IOMAP) finds as the folder "c:" in the working folder.
				var drive = Directory.CreateDirectory(Path.Combine(service.Bin, "c:", "tools")).FullName;
				foreach (var name in new[] { "tool.exe", "skip.exe", "notes.txt" })
					File.WriteAllText(Path.Combine(drive, name), "MZ " + name);

				service.Start();
				service.WaitFor("Baseline complete");
				var uploaded = TestServer.Within(() => api.Received("api/ServiceActions"), r => r.Contains("Basefile Complete"));

				var actions = uploaded.Split('\n').Where(l => l.StartsWith("[")).SelectMany(JArray.Parse).ToList();
				Assert.Equal("Basefile Complete", (string)actions.Last()["fullpath"]);
				var files = actions.Where(a => (string)a["actionType"] == "baseline").Select(a => Path.GetFileName((string)a["fullpath"]));
				Assert.Equal(new[] { "tool.exe" }, files);
			}
		}

		[Fact]
		public void UploadAskedForByTheCheckinReachesTheProxyThatTheSettingsName()
		{
			using (var api = new ApiStandIn())
			using (var service = new ServiceRun(api.Url, ("GroupKey", "group-7"), ("ProxyURL", api.Url)))
			{
				EditCheckin(api, "\"ServiceActionObjects\": []", "\"ServiceActionObjects\": [{\"Type\": 12, \"Value\": \"SolbeDor.exe.config\"}]");
				service.Start();
				service.WaitFor("SolbeDor.exe.config captured");

				var sha256 = Regex.Match(service.Output, @"SolbeDor\.exe\.config captured; SHA256: (\w+)").Groups[1].Value;
				Assert.Contains(sha256, api.Received("verify.ashx"));
				Assert.True(Directory.Exists(Path.Combine(api.DataDir, "uploads", sha256)));
			}
		}

		private static void EditCheckin(ApiStandIn api, string from, string to)
		{
			var file = Path.Combine(api.DataDir, "api", "ServiceCheckin.json");
			var json = File.ReadAllText(file);
			Assert.Contains(from, json);
			File.WriteAllText(file, json.Replace(from, to));
		}

		/// <summary>
		/// SolbeDor.exe under mono-service in a temp folder (also its TMPDIR): a copy of the built program with a core database (the CDN's,
		/// which no setting points here), its own registry (MONO_REGISTRY_PATH) naming the API servers, and a driver input file.
		/// </summary>
		private sealed class ServiceRun : IDisposable
		{
			private readonly string _dir = Path.Combine(Path.GetTempPath(), "solbedor" + Guid.NewGuid().ToString("N"));
			private readonly StringBuilder _output = new StringBuilder();
			private Process _process;
			private int _starts;

			public string Bin => Path.Combine(_dir, "bin");
			public string Output { get { lock (_output) return _output.ToString(); } }
			public bool HasExited => _process.HasExited;
			private string RegistryFile => Path.Combine(_dir, "reg", "LocalMachine", "software", "evroria", "values.xml");

			private readonly string _servers;

			public ServiceRun(string apiUrl, params (string Name, string Value)[] values)
			{
				Directory.CreateDirectory(Bin);
				foreach (var file in Directory.GetFiles(Path.Combine(ApiStandIn.RepoRoot, "GalteRo", "bin", "Debug")).Where(f => new[] { ".dll", ".exe", ".config" }.Contains(Path.GetExtension(f))))
					File.Copy(file, Path.Combine(Bin, Path.GetFileName(file)));
				using (var core = new SQLiteConnection($"Data Source={Path.Combine(Bin, EvroRia.OSVersion + ".db")};Version=3;"))
				using (var cmd = core.CreateCommand())
				{
					core.Open();
					cmd.CommandText = "CREATE TABLE Core (Hash TEXT PRIMARY KEY); CREATE TABLE CoreVersion (Value INTEGER); INSERT INTO CoreVersion (Value) VALUES (@version); INSERT INTO Core (Hash) VALUES (@signature);";
					cmd.Parameters.AddWithValue("@signature", "7ECB661F50F34A941A44DAC7241F7D08");
					cmd.Parameters.AddWithValue("@version", 1);
					cmd.ExecuteNonQuery();
				}

				_servers = $"[{{\"name\":\"{apiUrl}\",\"cost\":10}}]";
				Directory.CreateDirectory(Path.GetDirectoryName(RegistryFile));
				new XElement("values", values.Select(v => new XElement("value", new XAttribute("name", v.Name), new XAttribute("type", "string"), v.Value))).Save(RegistryFile);
				SetServers();
				File.WriteAllText(Path.Combine(_dir, "driver.jsonl"), string.Empty);
			}

			/// <summary>
			/// Mono's file registry can hand a reader an empty key while another thread closes it; Reg.APIServers then stores
			/// its default servers over the configured ones. Such a start is ended and run again with the servers put back.
			/// </summary>
			public void Start()
			{
				for (var attempt = 1; ; attempt++)
				{
					Launch();
					WaitFor("AppsAPI: ");
					if (!Output.Contains("vendor.example") || attempt == 3)
						return;
					_process.Kill();
					_process.WaitForExit();
					SetServers();
				}
			}

			private void SetServers()
			{
				var values = XElement.Load(RegistryFile);
				values.Elements("value").Where(v => ((string)v.Attribute("name")).EndsWith("APIServers")).Remove();
				foreach (var name in new[] { "APIServers", "CoreAPIServers", "AppsAPIServers" })
					values.Add(new XElement("value", new XAttribute("name", name), new XAttribute("type", "string"), _servers));
				values.Save(RegistryFile);
			}

			private void Launch()
			{
				lock (_output) _output.Clear();
				var info = new ProcessStartInfo("mono-service", $"--no-daemon -l:{Path.Combine(_dir, "lock" + ++_starts)} -d:{Bin} SolbeDor.exe")
				{
					UseShellExecute = false,
					RedirectStandardOutput = true,
					RedirectStandardError = true
				};
				info.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(_dir, "reg");
				// The service's named pipes (sockets in the temp folder) stay apart from the test process's pipe servers.
				info.EnvironmentVariables["TMPDIR"] = Directory.CreateDirectory(Path.Combine(_dir, "tmp")).FullName;
				info.EnvironmentVariables["MONO_IOMAP"] = "all";
				info.EnvironmentVariables["EvroRiaDebug"] = "true";
				info.EnvironmentVariables["DRIVERAPI_INPUT"] = Path.Combine(_dir, "driver.jsonl");
				_process = new Process { StartInfo = info };
				_process.OutputDataReceived += (s, e) => { lock (_output) _output.AppendLine(e.Data); };
				_process.ErrorDataReceived += (s, e) => { lock (_output) _output.AppendLine(e.Data); };
				_process.Start();
				_process.BeginOutputReadLine();
				_process.BeginErrorReadLine();
			}

			public void WaitFor(string text)
			{
				var until = DateTime.UtcNow.AddSeconds(90);
				while (!Output.Contains(text))
				{
					if (_process.HasExited)
						_process.WaitForExit();
					Assert.True(Output.Contains(text) || (DateTime.UtcNow < until && !_process.HasExited), $"No \"{text}\" in the service's output:\n{Output}");
					Thread.Sleep(200);
				}
			}

			/// <summary>
			/// SIGTERM, which mono-service turns into OnStop. Mono's exit after it can hang on a sleeping pool thread, so the
			/// run is ended once OnServiceStop has logged.
			/// </summary>
			public void Stop()
			{
				using (var kill = Process.Start("kill", "-TERM " + _process.Id))
					kill.WaitForExit();
				WaitFor("Service stopping");
				if (!_process.WaitForExit(10000))
					_process.Kill();
				_process.WaitForExit();
			}

			public Dictionary<string, string> Registry() =>
				XElement.Load(RegistryFile).Elements("value").ToDictionary(v => (string)v.Attribute("name"), v => v.Value);

			public void Dispose()
			{
				if (_process != null && !_process.HasExited)
					_process.Kill();
				_process?.Dispose();
				try { Directory.Delete(_dir, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
			}
		}
	}
}
