/*
 * The service's user-mode client of the filter driver. Settings go to the driver through
 * MainFilterPortClient, converted by ObjectMapper. Open starts a thread that receives the driver's
 * messages, maps each to its user-mode data and raises the matching event; for a file operation,
 * process start, network or registry operation the handler's answer (blocked or not) is the reply,
 * and with no handler the operation is let through; an elevation consent is answered with the handler's
 * elevation action (the default with none). A decision slower than the request timeout raises onTimeout.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using CALTADEX.Service.Common;
using CALTADEX.Service.Logger;
using CALTADEX.Service.Utilities;
using DriverApi.Kernel;
using DriverApi.User.Main;

namespace GalteRo
{
	public class EvroRiaApi
	{
		#region Types
		public enum MonitoringType { Network = 1, Registry = 2 }

		public enum OperationResult { Allow = 0, Block = 1, ReadOnly = 2 }

		public enum ElevationAction { Default = 0, Allow = 1, Deny = 2 }

		public enum BusType { Unknown = 0, Scsi, Atapi, Ata, Ieee1394, Ssa, Fibre, Usb, Raid, iScsi, Sas, Sata, Sd, Mmc, Virtual, FileBackedVirtual, Spaces, Nvme }

		public enum RegistryOperationtType { None = 0, CreateKey, OpenKey, DeleteKey, SetValue, DeleteValue, RenameKey }

		public enum DatabaseRulesValidationResult { Valid = 0, Invalid, Missing }

		public class IgnoredRule
		{
			public string FilePathPattern;
			public string ProcessPathPattern;
			public string UserName;
			public OperationType Operation;
		}

		public class PersistentRule
		{
			public string UserName;
			public string ProcessPath;
			public string FilePath;
			public OperationType Operation;
		}

		public class PatternAndOperation
		{
			public string Pattern;
			public OperationType Operation;
		}

		public class ExcludeMonitoredRule
		{
			public string Pattern;
			public string ProcessPath;
			public string UserName;
			public OperationType Operation;
		}

		public class ImageData
		{
			public string UserName;
			public long FileSize;
			public bool CoreFile;
			public bool CreatedBySelf;
			public string CreatorProcessPath;
			public byte[] TLDigest;
			public byte[] MD5Digest;
			public byte[] SHA1Digest;
			public byte[] SHA256Digest;
			public X509Certificate2Collection Certificates;
			public IEnumerable<string> PemCerts;
			public bool DigestMismatch;
		}

		public class ProcessImageData
		{
			public string ProcessName;
			public int ProcessId;
			public string UserName;
			public byte[] ProcessTLDigest;
			public byte[] ProcessMD5Digest;
			public byte[] ProcessSHA1Digest;
			public byte[] ProcessSHA256Digest;
			public long ProcessFileSize;
			public BusType ProcessDiskBusType;
			public X509Certificate2Collection ProcessCertificates;
			public IEnumerable<string> ProcessPemCerts;
		}

		public class OnFileOperationData : ProcessImageData
		{
			public string FilePath;
			public long FileSize;
			public OperationType Operation;
			public string DiskSerialNumber;
			public string DeviceSerialNumber;
			public BusType DiskBusType;
			public bool RemotePresence;
			public bool CoreFile;
			public bool CreatedBySelf;
			public string CreatorProcessPath;
			public byte[] TLDigest;
			public byte[] MD5Digest;
			public byte[] SHA1Digest;
			public byte[] SHA256Digest;
			public string CmdLine;
			public string SecurityDescriptor;
			public X509Certificate2Collection Certificates;
			public IEnumerable<string> PemCerts;
			public bool DigestMismatch;
		}

		public class OnFileOperationAsyncData
		{
			public string FilePath;
			public string UserName;
			public string ProcessName;
			public int ProcessId;
			public OperationType Operation;
			public OperationResult Result;
			public string CmdLine;
		}

		public class OnRegistryOperationData : ProcessImageData
		{
			public string RegistryPath;
			public RegistryOperationtType Operation;
		}

		public class OnNetworkOperationData : ProcessImageData
		{
			public IPEndPoint Source;
			public IPEndPoint Destination;
			public int Protocol;
			public Direction Direction;
			public string DomainName;
		}

		public class OnProcessCreatedData : ImageData
		{
			public string CommandLine;
			public string ProcessPath;
			public string ParentProcessPath;
			public int ProcessId;
			public int ParentProcessId;
			public string DiskSerialNumber;
			public string DeviceSerialNumber;
			public BusType DiskBusType;
			public byte[] ParentTLDigest;
		}

		public class OnProcessEndedData
		{
			public int ProcessId;
		}

		public class OnElevationConsentData : ImageData
		{
			public string ProcessPath;
			public string CommandLine;
			public bool IsAdmin;
			public string RequestorProcessPath;
			public int RequestorProcessId;
		}

		public class OnElevationConsentUserRequestData : OnElevationConsentData
		{
			public bool UserRequest;
			public string UserEmail;
		}

		public class OnScriptExecutedData
		{
			public int ProcessId;
			public string UserName;
			public string Content;
		}

		public class OnClipboardReadData
		{
			public int Format;
			public int ProcessId;
			public string ProcessPath;
			public int OwnerProcessId;
			public string OwnerProcessPath;
			public string UserName;
		}

		public class OnVolumeArrivedData
		{
			public long DiskSize;
			public string DiskSerialNumber;
			public string DeviceSerialNumber;
			public string DiskPath;
			public string VendorName;
			public string ProductName;
			public string FileSystemLabel;
			public uint FileSystemSerialNumber;
			public BusType DiskBusType;
		}

		public class OnErrorMessageData
		{
			public DateTime TimeStamp;
			public string ProcessName;
			public int ProcessId;
			public int ThreadId;
			public string FunctionName;
			public int Line;
			public string Message;
			public int Status;
		}

		public class FileChange : ImageData
		{
			public string FilePath;
			public string ProcessName;
		}

		public class OnFileChangedData
		{
			public IEnumerable<FileChange> changes;
		}

		public class CoreFilesInfo
		{
			public DateTime Timestamp;
			public int Count;
			public int Version;
			public DatabaseRulesValidationResult ValidationResult;
		}
		#endregion

		public event Action<object> onTimeout;
		public event Action<OnErrorMessageData> onErrorMessage;
		public event Action<OnFileChangedData> onFileChanged;
		public event Func<OnFileOperationData, bool> onFileOperation;
		public event Func<OnProcessCreatedData, bool> onProcessCreated;
		public event Func<OnNetworkOperationData, bool> onNetworkOperation;
		public event Func<OnRegistryOperationData, bool> onRegistryOperation;
		public event Func<OnElevationConsentData, ElevationAction> onElevationConsent;

		private const int BufferSize = 64 * 1024;
		private readonly MainFilterPortClient _client = new MainFilterPortClient();
		private readonly ObjectMapper _mapper = new ObjectMapper();
		private readonly ManualResetEvent _stopEvent = new ManualResetEvent(false);
		private Thread _receiver;
		private int _requestTimeout = 4500;

		public void Open()
		{
			_client.Connect();
			_client.SetApiLevel(ApiLevel.Latest);
			_stopEvent.Reset();
			_receiver = new Thread(ReceiveMessages) { IsBackground = true, Name = "DriverMessages" };
			_receiver.Start();
			_client.Start();
		}

		public void Close()
		{
			_stopEvent.Set();
			_receiver?.Join(5000);
			_client.Close();
		}

		public string GetDriverVersion() => _client.GetDriverVersion();

		public void ClearPositiveCache() => _client.ClearPositiveCache();

		public void SetRequestTimeout(int timeout)
		{
			_requestTimeout = timeout;
			_client.SetRequestTimeout(timeout);
		}

		/// <summary>Sends the extensions of the enforce-execute list ("ext:process") with the executable types.</summary>
		public void SetExtensionFilter()
		{
			var extensions = new List<string> { "exe", "dll", "sys" };
			extensions.AddRange(Reg.EnforceExecuteFlagList.Select(f => f.Split(':')[0].Trim().ToLower()));
			_client.SetExtensionFilter(string.Join(";", extensions.Where(e => e.Length > 0).Distinct()));
		}

		public void SetMonitoredRegistryPaths(List<string> paths)
		{
			_client.SetMonitoredRegistryPaths(_mapper.toKernel(paths ?? new List<string>(), ObjectMapper.PathConversion.None));
		}

		/// <summary>Monitors the storage policies' paths and the ThreatOps file path conditions.</summary>
		public void SetMonitoredFilePaths()
		{
			_client.SetMonitoredFilePaths(_mapper.toKernel(Cache.IncludedStorageFilePaths.Concat(Cache.TLOpsFilePaths).Distinct().ToList()));
		}

		public void SetExcludeMonitoredFilePaths(List<string> paths)
		{
			_client.SetExcludeMonitoredFilePaths(_mapper.toKernel(paths));
		}

		public void SetMonitoredProcesses(MonitoringType monitoringType, List<string> processes)
		{
			_client.SetMonitoredProcesses((int)monitoringType, _mapper.toKernel(processes));
		}

		public void SetCoreFileHashes(int version, List<byte[]> hashes) => _client.SetCoreFileHashes(version, hashes);

		public void AddCoreFileHashes(int version, List<byte[]> hashes) => _client.AddCoreFileHashes(version, hashes);

		public static void IsolateComputer()
		{
			Reg.IsIsolated = 1;
			Reg.InterceptNetworkAccessForAll = 1;
			EvroRia.evroRia?.ClearPositiveCache();
		}

		public static void LockdownComputer()
		{
			Reg.IsLockedDown = 1;
			Reg.InterceptNetworkAccessForAll = 1;
			EvroRia.evroRia?.ClearPositiveCache();
		}

		private void ReceiveMessages()
		{
			IntPtr buffer = Marshal.AllocHGlobal(BufferSize);
			var header = new Header();
			var fileChanged = new OnFileChangedV14Request();
			var fileOperated = new OnFileOperatedV24Request();
			var fileOperatedAsync = new OnFileOperatedAsyncV18Request();
			var registryOperated = new OnRegistryOperatedV24Request();
			var networkOperated = new OnNetworkOperatedV24Request();
			var processCreated = new OnProcessCreatedV27Request();
			var processEnded = new OnProcessEndedRequest();
			var scriptExecuted = new OnScriptExecutedRequest();
			var clipboardRead = new OnClipboardReadRequest();
			var elevationConsent = new OnElevationConsentV25Request();
			var volumeArrived = new OnVolumeArrivedRequest();
			var elevationUserRequest = new OnElevationConsentUserRequestV23();
			var errorMessage = new OnErrorMessageRequest();
			try
			{
				while (_client.ReceiveMessage(buffer, BufferSize, ref header, ref fileChanged, ref fileOperated, ref fileOperatedAsync, ref registryOperated, ref networkOperated, ref processCreated, ref processEnded, ref scriptExecuted, ref clipboardRead, ref elevationConsent, ref volumeArrived, ref elevationUserRequest, ref errorMessage, _stopEvent))
				{
					ulong messageId = header.MessageHeader.MessageId;
					try
					{
						switch (header.Type)
						{
							case RequestType.FileOperatedV14: case RequestType.FileOperatedV18: case RequestType.FileOperatedV21: case RequestType.FileOperatedV22: case RequestType.FileOperatedV24:
								OnFileOperationData fileOperation = _mapper.toUser(fileOperated);
								Decide(messageId, fileOperation.FilePath, () => onFileOperation?.Invoke(fileOperation));
								break;
							case RequestType.ProcessCreatedV14: case RequestType.ProcessCreatedV27:
								OnProcessCreatedData process = _mapper.toUser(processCreated);
								Decide(messageId, process.ProcessPath, () => onProcessCreated?.Invoke(process));
								break;
							case RequestType.NetworkOperatedV13: case RequestType.NetworkOperatedV17: case RequestType.NetworkOperatedV20: case RequestType.NetworkOperatedV22: case RequestType.NetworkOperatedV24:
								OnNetworkOperationData network = _mapper.toUser(networkOperated);
								Decide(messageId, network.ProcessName, () => onNetworkOperation?.Invoke(network));
								break;
							case RequestType.RegistryOperatedV3: case RequestType.RegistryOperatedV22: case RequestType.RegistryOperatedV24:
								OnRegistryOperationData registry = _mapper.toUser(registryOperated);
								Decide(messageId, registry.RegistryPath, () => onRegistryOperation?.Invoke(registry));
								break;
							case RequestType.FileChangedV14:
								OnFileChangedData changes = _mapper.toUser(fileChanged);
								changes.changes = changes.changes.ToList();
								ThreadPool.QueueUserWorkItem(_ => onFileChanged?.Invoke(changes));
								break;
							case RequestType.ElevationConsentV14: case RequestType.ElevationConsentV16: case RequestType.ElevationConsentV25:
								OnElevationConsentData consent = _mapper.toUser(elevationConsent);
								_client.ReplyMessage(messageId, _mapper.toKernel(onElevationConsent?.Invoke(consent) ?? ElevationAction.Default));
								break;
							case RequestType.ScriptExecuted: case RequestType.ClipboardRead:
								_client.ReplyMessage(messageId, false);
								break;
							case RequestType.ErrorMessage:
								onErrorMessage?.Invoke(_mapper.toUser(errorMessage));
								break;
						}
					}
					catch (Exception ex)
					{
						Log.Exception(ex);
					}
				}
			}
			finally
			{
				Marshal.FreeHGlobal(buffer);
			}
		}

		/// <summary>Runs the service's decision off the receive thread and replies with it; an error permits.</summary>
		private void Decide(ulong messageId, string path, Func<bool?> isBlocked)
		{
			ThreadPool.QueueUserWorkItem(_ =>
			{
				bool blocked = false;
				Stopwatch watch = Stopwatch.StartNew();
				try
				{
					blocked = isBlocked() ?? false;
				}
				catch (Exception ex)
				{
					Log.Exception(ex);
				}
				if (watch.ElapsedMilliseconds > _requestTimeout)
					onTimeout?.Invoke(path);
				_client.ReplyMessage(messageId, blocked);
			});
		}
	}
}
