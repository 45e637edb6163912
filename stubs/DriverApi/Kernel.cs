// Stand-in for the kernel filter driver's interface library: the messages the driver sends to the
// service (laid out for Marshal.PtrToStructure) and the replies the service sends back.
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace DriverApi
{
	public static class Constants
	{
		public static readonly byte[] kEmptyTLDigest = new byte[16];
		public static readonly byte[] kEmptyMD5Digest = new byte[16];
		public static readonly byte[] kEmptySHA1Digest = new byte[20];
		public static readonly byte[] kEmptySHA256Digest = new byte[32];
	}
}

namespace DriverApi.Kernel
{
	public enum RequestType
	{
		FileOperatedV14 = 1, FileOperatedV18, FileOperatedV21, FileOperatedV22, FileOperatedV24,
		FileOperatedAsync, FileOperatedAsyncV18, FileChangedV14,
		RegistryOperatedV3, RegistryOperatedV22, RegistryOperatedV24,
		NetworkOperatedV13, NetworkOperatedV17, NetworkOperatedV20, NetworkOperatedV22, NetworkOperatedV24,
		ProcessCreatedV14, ProcessCreatedV27, ProcessEnded, ScriptExecuted, ClipboardRead,
		ElevationConsentV14, ElevationConsentV16, ElevationConsentV25, VolumeArrived,
		ElevationConsentUserRequest, ElevationConsentUserRequestV23, ErrorMessage
	}

	public enum Tribool { kUnknown = 0, kFalse = 1, kTrue = 2 }

	public enum OperationResult { Allow = 0, Block = 1, ReadOnly = 2 }

	public enum ElevationAction { Default = 0, Allow = 1, Deny = 2 }

	[StructLayout(LayoutKind.Sequential)]
	public struct FILTER_MESSAGE_HEADER
	{
		public uint ReplyLength;
		public ulong MessageId;
	}

	[StructLayout(LayoutKind.Sequential)]
	public class Header
	{
		public FILTER_MESSAGE_HEADER MessageHeader;
		public RequestType Type;
	}

	/// <summary>Every message body starts with its type, which Header reads too.</summary>
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	public class KernelRequest
	{
		public RequestType Type;
	}

	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	public struct Ipv4Address
	{
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)] public string Address;
		public int Port;
		public IPEndPoint EndPoint => new IPEndPoint(IPAddress.Parse(Address ?? "0.0.0.0"), Port);
	}

	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	public struct Ipv6Address
	{
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 46)] public string Address;
		public int Port;
		public IPEndPoint EndPoint => new IPEndPoint(IPAddress.Parse(Address ?? "::"), Port);
	}

	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	public struct SocketAddress
	{
		public AddressFamily Family;
		public Ipv4Address Ipv4;
		public Ipv6Address Ipv6;
	}

	/// <summary>The executing image's digests and signature, sent with file, registry and network messages.</summary>
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	public class ProcessImageRequest : KernelRequest
	{
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string ProcessPath;
		public int ProcessId;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 184)] public string UserSid;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] public byte[] ProcessTLDigest;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] public byte[] ProcessMD5Digest;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 20)] public byte[] ProcessSHA1Digest;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)] public byte[] ProcessSHA256Digest;
		public long ProcessFileSize;
		public int ProcessCertType;
		public int ProcessDiskBusType;
		public int ProcessDataSize;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 4096)] public byte[] ProcessData;
	}

	/// <summary>The target image's digests and signature.</summary>
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	public class ImageRequest : KernelRequest
	{
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 184)] public string UserSid;
		public long FileSize;
		[MarshalAs(UnmanagedType.U1)] public bool CoreFile;
		[MarshalAs(UnmanagedType.U1)] public bool CreatedBySelf;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string CreatorProcessPath;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] public byte[] TLDigest;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] public byte[] TLDigestBegin;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] public byte[] TLDigestEnd;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] public byte[] MD5Digest;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 20)] public byte[] SHA1Digest;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)] public byte[] SHA256Digest;
		public Tribool DigestMismatch;
		public int CertSize;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 4096)] public byte[] CertData;
	}

	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	public class OnFileOperatedV24Request : ProcessImageRequest
	{
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string OpenFilePath;
		public long FileSize;
		public int OperationFlags;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string DiskSerialNumber;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string DeviceSerialNumber;
		public int DiskBusType;
		[MarshalAs(UnmanagedType.U1)] public bool RemotePresence;
		[MarshalAs(UnmanagedType.U1)] public bool CoreFile;
		[MarshalAs(UnmanagedType.U1)] public bool CreatedBySelf;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string CreatorProcessPath;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] public byte[] TLDigest;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] public byte[] TLDigestBegin;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] public byte[] TLDigestEnd;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] public byte[] MD5Digest;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 20)] public byte[] SHA1Digest;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)] public byte[] SHA256Digest;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 520)] public string CmdLine;
		public ulong ClientToken;
		public Tribool DigestMismatch;
		public int DataSize;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 4096)] public byte[] Data;
	}

	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	public class OnFileOperatedAsyncV18Request : KernelRequest
	{
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string OpenFilePath;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 184)] public string UserSid;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string ProcessPath;
		public int ProcessId;
		public int OperationFlags;
		public OperationResult Result;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 520)] public string CmdLine;
	}

	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	public class OnRegistryOperatedV24Request : ProcessImageRequest
	{
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 520)] public string RegistryPath;
		public int RegistryOperation;
	}

	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	public class OnNetworkOperatedV24Request : ProcessImageRequest
	{
		public SocketAddress Source;
		public SocketAddress Destination;
		public int Protocol;
		public int Direction;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string DomainName;
	}

	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	public class OnProcessCreatedV27Request : ImageRequest
	{
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string ProcessPath;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string ParentProcessPath;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 520)] public string CommandLine;
		public int ProcessId;
		public int ParentProcessId;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string DiskSerialNumber;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string DeviceSerialNumber;
		public int DiskBusType;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] public byte[] ParentTLDigest;
	}

	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	public class OnProcessEndedRequest : KernelRequest
	{
		public int ProcessId;
	}

	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	public class OnScriptExecutedRequest : KernelRequest
	{
		public int ProcessId;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 184)] public string UserSid;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 2048)] public string Content;
	}

	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	public class OnClipboardReadRequest : KernelRequest
	{
		public int Format;
		public int ProcessId;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string ProcessPath;
		public int OwnerProcessId;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string OwnerProcessPath;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 184)] public string UserSid;
	}

	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	public class OnElevationConsentV16Request : ImageRequest
	{
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string ProcessPath;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 520)] public string CommandLine;
		[MarshalAs(UnmanagedType.U1)] public bool IsAdmin;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string RequestorProcessPath;
		public int RequestorProcessId;
	}

	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	public class OnElevationConsentV25Request : OnElevationConsentV16Request
	{
	}

	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	public class OnElevationConsentUserRequestV23 : OnElevationConsentV16Request
	{
		[MarshalAs(UnmanagedType.U1)] public bool UserRequest;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string UserEmail;
	}

	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	public class OnVolumeArrivedRequest : KernelRequest
	{
		public long DiskSize;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string DiskSerialNumber;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string DeviceSerialNumber;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string DiskPath;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string VendorName;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string ProductName;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string FileSystemLabel;
		public uint FileSystemSerialNumber;
		public int DiskBusType;
	}

	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	public class OnErrorMessageRequest : KernelRequest
	{
		public long TimeStamp;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string ProcessPath;
		public int ProcessId;
		public int ThreadId;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string FunctionName;
		public int Line;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 512)] public string Message;
		public int Status;
	}

	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	public struct FileChange
	{
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string ChangedFilePath;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string ProcessPath;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 184)] public string UserSid;
	}

	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	public struct FileChangeV4
	{
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string ChangedFilePath;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string ProcessPath;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 184)] public string UserSid;
		public long FileSize;
		public int DataSize;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] public byte[] TLDigestBegin;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] public byte[] TLDigestEnd;
	}

	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	public struct FileChangeV14
	{
		public FileChangeV4 V4;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] public byte[] TLDigest;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] public byte[] MD5Digest;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 20)] public byte[] SHA1Digest;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)] public byte[] SHA256Digest;
	}

	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	public class OnFileChangedRequest : KernelRequest
	{
		public int count;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)] public FileChange[] changes;
	}

	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	public class OnFileChangedV4Request : KernelRequest
	{
		public int count;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)] public FileChangeV4[] changes;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 8192)] public byte[] data;
	}

	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	public class OnFileChangedV14Request : KernelRequest
	{
		public int count;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)] public FileChangeV14[] changes;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 8192)] public byte[] data;
	}

	public struct ReplyHeader
	{
		public int Status;
		public ulong MessageId;
	}

	public struct ResponseWrapper<T>
	{
		public ReplyHeader ReplyHeader;
		public T Data;
	}

	public struct IsBlockedResponse { public int IsBlocked; }

	public struct OperationResultResponse { public OperationResult Result; }

	public struct ElevationActionResponse { public ElevationAction Action; }
}
