// Stand-in for the kernel filter driver's interface library: the communication port. The driver's
// messages come from a JSON-lines file named by the environment variable DRIVERAPI_INPUT (one message
// a line: "Type" is a RequestType name, "MessageId" optional, the other keys are the fields of that
// message); everything the service sends back (settings, queries, replies) is written, one JSON line
// each, to the same path with ".out" appended.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using DriverApi.Kernel;
using DriverApi.User.Main;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DriverApi
{
	public class FilterPort
	{
		public const string InputVariable = "DRIVERAPI_INPUT";

		private readonly object _lock = new object();
		private readonly Dictionary<ulong, RequestType> _pending = new Dictionary<ulong, RequestType>();
		private StreamReader _input;
		private StreamWriter _output;
		private ulong _lastMessageId;

		internal readonly HashSet<string> CoreFiles = new HashSet<string>();
		internal int CoreFilesVersion;
		internal DateTime CoreFilesTime = DateTime.Now;

		public void Connect(string portName)
		{
			string path = Environment.GetEnvironmentVariable(InputVariable);
			if (string.IsNullOrEmpty(path) || !File.Exists(path))
				throw new FileNotFoundException($"Filter port {portName} is not available: set {InputVariable} to a driver message file", path);
			Close();
			_input = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete));
			_output = new StreamWriter(new FileStream(path + ".out", FileMode.Append, FileAccess.Write, FileShare.ReadWrite)) { AutoFlush = true };
			Record(new { Connect = portName });
		}

		public void Close()
		{
			lock (_lock)
			{
				_input?.Dispose();
				_output?.Dispose();
				_input = null;
				_output = null;
			}
		}

		public void SendMessage(Request request)
		{
			Send(request);
		}

		public T SendMessage<T>(Request request)
		{
			object answer = Send(request);
			if (!(answer is T))
				throw new InvalidOperationException($"{request.GetType().Name} has no {typeof(T).Name}");
			return (T)answer;
		}

		private object Send(Request request)
		{
			if (_output == null)
				throw new InvalidOperationException("Filter port is not connected");
			object answer;
			lock (_lock)
				answer = request.Answer(this);
			Record(new { Send = request.GetType().Name, Data = request, Answer = answer });
			return answer;
		}

		internal void SetCoreFiles(int version, List<byte[]> hashes, bool replace)
		{
			if (replace)
				CoreFiles.Clear();
			foreach (byte[] hash in hashes)
				CoreFiles.Add(Convert.ToBase64String(hash));
			CoreFilesVersion = version;
			CoreFilesTime = DateTime.Now;
		}

		/// <summary>Waits for the next message line; false once stopEvent is set while none is waiting.</summary>
		public bool ReceiveMessage(IntPtr buffer, int bufferSize, ManualResetEvent stopEvent)
		{
			while (true)
			{
				string line;
				lock (_lock)
					line = _input?.ReadLine();
				if (line == null)
				{
					if (_input == null || stopEvent.WaitOne(200))
						return false;
					continue;
				}
				if (string.IsNullOrWhiteSpace(line))
					continue;
				try
				{
					JObject json = JObject.Parse(line);
					RequestType type = json["Type"].ToObject<RequestType>();
					KernelRequest request = (KernelRequest)Pad(json.ToObject(MessageClass(type)));
					request.Type = type;
					ulong id = json["MessageId"]?.ToObject<ulong>() ?? _lastMessageId + 1;
					_lastMessageId = id;
					int headerSize = Marshal.SizeOf<FILTER_MESSAGE_HEADER>();
					if (headerSize + Marshal.SizeOf(request) > bufferSize)
						throw new InvalidDataException($"{type} does not fit in {bufferSize} bytes");
					Marshal.StructureToPtr(new FILTER_MESSAGE_HEADER { ReplyLength = (uint)bufferSize, MessageId = id }, buffer, false);
					Marshal.StructureToPtr(request, buffer + headerSize, false);
					lock (_pending)
						_pending[id] = type;
					return true;
				}
				catch (Exception ex)
				{
					Record(new { Error = ex.Message, Line = line });
				}
			}
		}

		public int ReplyMessage<T>(ref ResponseWrapper<T> reply)
		{
			RequestType type;
			lock (_pending)
			{
				if (!_pending.TryGetValue(reply.ReplyHeader.MessageId, out type))
					return unchecked((int)0x80070057);
				_pending.Remove(reply.ReplyHeader.MessageId);
			}
			Record(new { Reply = type.ToString(), reply.ReplyHeader.MessageId, Response = typeof(T).Name, reply.Data });
			return 0;
		}

		private void Record(object entry)
		{
			string text = JsonConvert.SerializeObject(entry, new Newtonsoft.Json.Converters.StringEnumConverter());
			lock (_lock)
				_output?.WriteLine(text);
		}

		private static Type MessageClass(RequestType type)
		{
			string name = type.ToString();
			if (name.StartsWith("FileOperatedAsync")) return typeof(OnFileOperatedAsyncV18Request);
			if (name.StartsWith("FileOperated")) return typeof(OnFileOperatedV24Request);
			if (name.StartsWith("FileChanged")) return typeof(OnFileChangedV14Request);
			if (name.StartsWith("RegistryOperated")) return typeof(OnRegistryOperatedV24Request);
			if (name.StartsWith("NetworkOperated")) return typeof(OnNetworkOperatedV24Request);
			if (name.StartsWith("ProcessCreated")) return typeof(OnProcessCreatedV27Request);
			if (name.StartsWith("ElevationConsentUserRequest")) return typeof(OnElevationConsentUserRequestV23);
			if (name.StartsWith("ElevationConsent")) return typeof(OnElevationConsentV25Request);
			switch (type)
			{
				case RequestType.ProcessEnded: return typeof(OnProcessEndedRequest);
				case RequestType.ScriptExecuted: return typeof(OnScriptExecutedRequest);
				case RequestType.ClipboardRead: return typeof(OnClipboardReadRequest);
				case RequestType.VolumeArrived: return typeof(OnVolumeArrivedRequest);
				default: return typeof(OnErrorMessageRequest);
			}
		}

		/// <summary>Sizes every fixed array to its declared length so the structure can be marshaled.</summary>
		private static object Pad(object value)
		{
			foreach (FieldInfo field in value.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
			{
				Type fieldType = field.FieldType;
				MarshalAsAttribute marshalAs = field.GetCustomAttribute<MarshalAsAttribute>();
				if (fieldType.IsArray && marshalAs?.Value == UnmanagedType.ByValArray)
				{
					Array given = (Array)field.GetValue(value);
					Array sized = Array.CreateInstance(fieldType.GetElementType(), marshalAs.SizeConst);
					if (given != null)
						Array.Copy(given, sized, Math.Min(given.Length, sized.Length));
					if (!fieldType.GetElementType().IsPrimitive)
						for (int i = 0; i < sized.Length; i++)
							sized.SetValue(Pad(sized.GetValue(i)), i);
					field.SetValue(value, sized);
				}
				else if (fieldType.IsValueType && !fieldType.IsPrimitive && !fieldType.IsEnum)
				{
					field.SetValue(value, Pad(field.GetValue(value)));
				}
			}
			return value;
		}
	}
}
