// A stand-in for the management web API, for local runs and tests; it is not the real server.
// Usage: mono ApiServer.exe <port> <dataDir>. It listens on http://127.0.0.1:<port>/ and answers from the data folder:
// - GET P: the file <dataDir>/P as it is (downloads such as repository/...), else <dataDir>/P.json, else the parent's .json
//   (P ends in an id), else 404. Names match without case; the query string is ignored. "%SERVER%" in a .json file
//   becomes this server's base URL.
// - POST/PUT/PATCH P: answers the same files, else {"RequestID":"<id>"} where id names the stored request.
// - Every request (time, method, path, query, headers, body) is appended to <dataDir>/received/P.log, with its id.
// - upload.ashx keeps the file under <dataDir>/uploads/<Sha256 header>/; verify.ashx answers "filepresent" when that
//   folder exists. api/GetFileListSha256 hashes the Filenames header's files in <dataDir>/repository/<UpdatePath>/<CPU>/.
// - JSON answers carry the Validation header: Base64 HMAC-SHA256 of the body, keyed with the PrivateKey that
//   <dataDir>/api/ServiceRegister.json gives the computer.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace ApiServer
{
	internal static class Program
	{
		#region Fields
		private static string _dataDir;
		private static string _baseUrl;
		private static readonly object _logLock = new object();
		private static readonly string[] _skipHeaders = { "Host", "Connection", "Content-Length", "Expect", "Accept-Encoding" };
		#endregion

		#region Main
		private static int Main(string[] args)
		{
			if (args.Length < 2 || !int.TryParse(args[0], out var port))
			{
				Console.Error.WriteLine("Usage: ApiServer.exe <port> <dataDir>");
				return 2;
			}

			_dataDir = Path.GetFullPath(args[1]);
			_baseUrl = $"http://127.0.0.1:{port}/";

			var listener = new HttpListener();
			listener.Prefixes.Add(_baseUrl);
			listener.Start();
			Console.WriteLine($"API stand-in listening on {_baseUrl}, data folder {_dataDir}");

			while (listener.IsListening)
			{
				var context = listener.GetContext();
				ThreadPool.QueueUserWorkItem(_ => Handle(context));
			}
			return 0;
		}
		#endregion

		#region Handle
		private static void Handle(HttpListenerContext context)
		{
			var request = context.Request;
			var response = context.Response;
			try
			{
				var raw = request.RawUrl;
				var query = raw.Contains("?") ? raw.Substring(raw.IndexOf('?') + 1) : string.Empty;
				var path = string.Join("/", raw.Split('?')[0].Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString));
				byte[] body;
				using (var buffer = new MemoryStream())
				{
					request.InputStream.CopyTo(buffer);
					body = buffer.ToArray();
				}

				var id = Guid.NewGuid();
				var isRead = request.HttpMethod == "GET" || request.HttpMethod == "HEAD";
				Record(path, query, request, body, id);

				switch (path.ToLowerInvariant())
				{
					case "upload.ashx":
						Reply(response, 200, "text/plain", Encoding.UTF8.GetBytes(Upload(request, body)));
						return;
					case "verify.ashx":
						Reply(response, 200, "text/plain", Encoding.UTF8.GetBytes(Directory.Exists(UploadFolder(request.Headers["sha256"])) ? "filepresent" : "notpresent"));
						return;
					case "api/getfilelistsha256":
						ReplyJson(response, FileListSha256(request));
						return;
				}

				var file = FindFile(path);
				if (file == null && isRead)
					Reply(response, 404, "text/plain", Encoding.UTF8.GetBytes("No file for " + path));
				else if (file == null)
					ReplyJson(response, new JavaScriptSerializer().Serialize(new Dictionary<string, object> { { "RequestID", id.ToString() } }));
				else if (file.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
					ReplyJson(response, File.ReadAllText(file).Replace("%SERVER%", _baseUrl));
				else
					Reply(response, 200, "application/octet-stream", File.ReadAllBytes(file));
			}
			catch (Exception ex)
			{
				Console.Error.WriteLine(ex);
				try { response.StatusCode = 500; } catch { }
			}
			finally
			{
				response.Close();
			}
		}
		#endregion

		#region Files
		/// <summary>
		/// The data folder's file at a relative path, each name matched without case; null when there is none.
		/// </summary>
		private static string Resolve(string relative)
		{
			var current = _dataDir;
			foreach (var part in relative.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
			{
				if (part == ".." || part == "." || !Directory.Exists(current))
					return null;
				current = Directory.EnumerateFileSystemEntries(current).FirstOrDefault(e => string.Equals(Path.GetFileName(e), part, StringComparison.OrdinalIgnoreCase));
				if (current == null)
					return null;
			}
			return File.Exists(current) ? current : null;
		}

		private static string FindFile(string path)
		{
			if (path.Length == 0)
				return null;
			var slash = path.LastIndexOf('/');
			return Resolve(path) ?? Resolve(path + ".json") ?? (slash > 0 ? Resolve(path.Substring(0, slash) + ".json") : null);
		}

		private static void Record(string path, string query, HttpListenerRequest request, byte[] body, Guid id)
		{
			var text = new StringBuilder();
			text.AppendLine($"{DateTime.UtcNow:o} {request.HttpMethod} /{path}?{query} RequestID={id}");
			foreach (var name in request.Headers.AllKeys.Where(n => !_skipHeaders.Contains(n, StringComparer.OrdinalIgnoreCase)))
				text.AppendLine($"{name}: {request.Headers[name]}");
			if (body.Length > 0 && !path.Equals("upload.ashx", StringComparison.OrdinalIgnoreCase))
				text.AppendLine(Encoding.UTF8.GetString(body));
			text.AppendLine();

			var log = Path.Combine(_dataDir, "received", (path.Length == 0 ? "_root" : path) + ".log");
			lock (_logLock)
			{
				Directory.CreateDirectory(Path.GetDirectoryName(log));
				File.AppendAllText(log, text.ToString());
			}
		}

		private static string UploadFolder(string sha256)
		{
			var name = new string((sha256 ?? string.Empty).Where(char.IsLetterOrDigit).ToArray());
			return Path.Combine(_dataDir, "uploads", name.Length == 0 ? "unknown" : name.ToUpperInvariant());
		}

		/// <summary>
		/// Keeps the file of a multipart upload (or the whole body when it is not multipart).
		/// </summary>
		private static string Upload(HttpListenerRequest request, byte[] body)
		{
			var name = "upload.bin";
			var start = 0;
			var end = body.Length;
			var type = request.ContentType ?? string.Empty;
			var at = type.IndexOf("boundary=", StringComparison.OrdinalIgnoreCase);
			var headEnd = IndexOf(body, Encoding.ASCII.GetBytes("\r\n\r\n"), 0);
			if (at >= 0 && headEnd >= 0)
			{
				var match = Regex.Match(Encoding.UTF8.GetString(body, 0, headEnd), "filename=\"([^\"]*)\"");
				if (match.Success && Path.GetFileName(match.Groups[1].Value.Replace('\\', '/')).Length > 0)
					name = Path.GetFileName(match.Groups[1].Value.Replace('\\', '/'));
				start = headEnd + 4;
				end = IndexOf(body, Encoding.ASCII.GetBytes("\r\n--" + type.Substring(at + 9).Split(';')[0].Trim('"')), start);
				if (end < 0)
					end = body.Length;
			}

			var folder = UploadFolder(request.Headers["Sha256"]);
			Directory.CreateDirectory(folder);
			using (var file = File.Create(Path.Combine(folder, name)))
				file.Write(body, start, end - start);
			return "OK";
		}

		private static int IndexOf(byte[] data, byte[] pattern, int from)
		{
			for (var i = from; i <= data.Length - pattern.Length; i++)
			{
				var j = 0;
				while (j < pattern.Length && data[i + j] == pattern[j])
					j++;
				if (j == pattern.Length)
					return i;
			}
			return -1;
		}

		/// <summary>
		/// {file name: upper-case hex SHA-256} for the Filenames header's files found in the update repository.
		/// </summary>
		private static string FileListSha256(HttpListenerRequest request)
		{
			var serializer = new JavaScriptSerializer();
			var result = new Dictionary<string, string>();
			var names = serializer.Deserialize<List<string>>(request.Headers["Filenames"] ?? "[]") ?? new List<string>();
			foreach (var name in names)
			{
				var file = Resolve($"repository/{request.Headers["UpdatePath"]}/{request.Headers["CPU"]}/{name}");
				if (file == null)
					continue;
				using (var sha = SHA256.Create())
				using (var stream = File.OpenRead(file))
					result[name] = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", string.Empty);
			}
			return serializer.Serialize(result);
		}
		#endregion

		#region Reply
		private static void ReplyJson(HttpListenerResponse response, string json)
		{
			var keyFile = Resolve("api/ServiceRegister.json");
			var register = keyFile == null ? null : new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(keyFile));
			if (register != null && register.TryGetValue("PrivateKey", out var key) && key is string privateKey && privateKey.Length > 0)
			{
				using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(privateKey)))
					response.Headers["Validation"] = Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(json)));
			}
			Reply(response, 200, "application/json", Encoding.UTF8.GetBytes(json));
		}

		private static void Reply(HttpListenerResponse response, int status, string contentType, byte[] body)
		{
			response.StatusCode = status;
			response.ContentType = contentType;
			response.ContentLength64 = body.Length;
			response.OutputStream.Write(body, 0, body.Length);
		}
		#endregion
	}
}
