using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using CALTADEX.Service.Logger;
using CALTADEX.Service.Logger.Cleanup;
using CALTADEX.Service.Logger.Models;
using Xunit;

namespace Security.Tests
{
	[Collection("Logger")]
	public class LoggerTests
	{
		private static string Configure(LogLevel level = LogLevel.Info, string targetUrl = "http://127.0.0.1:1")
		{
			var dir = Path.Combine(Path.GetTempPath(), "logtest" + Guid.NewGuid().ToString("N"));
			Log.Configure(new Configuration(targetUrl, "api", "cid", "key") { LogsDirectoryPath = dir, LogLevel = level, IsDebugMode = false });
			return dir;
		}

		internal static string WaitForLog(string dir, Func<string, bool> done)
		{
			var file = Path.Combine(dir, $"log_{DateTime.UtcNow:yyyyMMdd}.txt");
			var text = "";
			for (var i = 0; i < 100; i++)
			{
				try { if (File.Exists(file)) text = File.ReadAllText(file); } catch (IOException) { }
				if (done(text)) break;
				Thread.Sleep(100);
			}
			return text;
		}

		[Fact]
		public void EachLevelWritesALineToTheDaysLogFile()
		{
			var dir = Configure();
			Log.Info("info-msg");
			Log.Warning("warning-msg");
			Log.Error("error-msg");
			Log.Exception(new InvalidOperationException("exception-msg"));
			var text = WaitForLog(dir, t => t.Contains("exception-msg") && t.Contains("error-msg") && t.Contains("warning-msg") && t.Contains("info-msg"));
			Assert.Contains("[Info]", text);
			Assert.Contains("[Warning]", text);
			Assert.Contains("[Error]\t", text);
			Assert.Contains("LoggerTests.EachLevelWritesALineToTheDaysLogFile", text);
		}

		[Fact]
		public void RepeatedSourceIsWrittenOnceWithinTheCacheTime()
		{
			var dir = Configure();
			for (var i = 0; i < 3; i++) Log.Warning("cached-" + i);
			Log.InfoNoCache("marker");
			var text = WaitForLog(dir, t => t.Contains("marker") && t.Contains("cached-0"));
			Thread.Sleep(300);
			text = WaitForLog(dir, t => true);
			Assert.Contains("cached-0", text);
			Assert.DoesNotContain("cached-1", text);
			Assert.DoesNotContain("cached-2", text);
		}

		[Fact]
		public void LevelAboveTheConfiguredOneIsNotWritten()
		{
			var dir = Configure(LogLevel.Warning);
			Log.Info("too-verbose");
			Log.Warning("kept-warning");
			Log.InfoNoCache("too-verbose-nocache");
			Assert.Contains("kept-warning", WaitForLog(dir, t => t.Contains("kept-warning")));
			Thread.Sleep(300);
			Assert.DoesNotContain("too-verbose", WaitForLog(dir, t => true));
		}

		[Fact]
		public void CleanupDeletesLogsOlderThanTheInterval()
		{
			var dir = Configure();
			Directory.CreateDirectory(dir);
			var old = Path.Combine(dir, "log_20000101.txt");
			var recent = Path.Combine(dir, $"log_{DateTime.UtcNow:yyyyMMdd}.txt");
			File.WriteAllText(old, "x");
			File.WriteAllText(recent, "x");
			Log.CleanupLogs(TimeSpan.FromDays(30), DeleteBy.DateFromName);
			Assert.False(File.Exists(old));
			Assert.True(File.Exists(recent));

			File.SetCreationTimeUtc(recent, DateTime.UtcNow);
			Log.CleanupLogs(TimeSpan.FromDays(30), DeleteBy.CreationDate);
			Assert.True(File.Exists(recent));
			Log.CleanupLogs(TimeSpan.Zero, DeleteBy.CreationDate);
			Assert.True(File.Exists(recent));
		}

		[Fact]
		public void LogLineIsSentToTheConfiguredApi()
		{
			var port = TestServer.FreePort();
			using (var listener = new HttpListener())
			{
				listener.Prefixes.Add($"http://127.0.0.1:{port}/");
				listener.Start();
				var pending = listener.GetContextAsync();
				Configure(targetUrl: $"http://127.0.0.1:{port}");
				Log.Error("sent-to-api");
				Assert.True(pending.Wait(10000));
				var ctx = pending.Result;
				string body;
				using (var reader = new StreamReader(ctx.Request.InputStream)) body = reader.ReadToEnd();
				ctx.Response.StatusCode = 200;
				ctx.Response.Close();
				Assert.Equal("/reporterrorjson.ashx", ctx.Request.Url.AbsolutePath);
				Assert.Equal("cid", ctx.Request.QueryString["computerid"]);
				Assert.Equal("key", ctx.Request.QueryString["authkey"]);
				Assert.Contains("sent-to-api", body);
			}
		}
	}
}
