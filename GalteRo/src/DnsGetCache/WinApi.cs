/*
 * Declares the dnsapi entry points for reading the resolver cache, querying names and freeing
 * results, plus the structures that read them from unmanaged memory. DnsGetCacheDataTable yields a
 * chain of DNS_CACHE_ENTRY nodes linked by pNext. DnsQuery yields a chain of DnsRecord headers,
 * which must be released with DnsFree.
 */
namespace DnsGetCache
{
	using System;
	using System.Runtime.InteropServices;
	using System.Security;
	using Microsoft.Win32.SafeHandles;

	internal class WinApi
	{
		/// <summary>
		/// Values combine with OR; CACHE_ONLY equals NO_WIRE_QUERY (16), so no query goes out on
		/// the wire.
		/// </summary>
		[Flags]
		internal enum DnsQueryType : uint
		{
			STANDARD = 0,
			ACCEPT_TRUNCATED_RESPONSE = 1,
			USE_TCP_ONLY = 2,
			NO_RECURSION = 4,
			BYPASS_CACHE = 8,
			NO_WIRE_QUERY = (16),
			NO_LOCAL_NAME = 32,
			NO_HOSTS_FILE = 64,
			NO_NETBT = 128,
			WIRE_ONLY = 256,
			TREAT_AS_FQDN = 4096,
			UNKNOWN_FLAG = 32768,
			ALLOW_EMPTY_AUTH_RESP = 65536,
			DONT_RESET_TTL_VALUES = 1048576,
			RESERVED = 4278190080u,
			CACHE_ONLY = NO_WIRE_QUERY,
			RETURN_MESSAGE = 512
		}

		[DllImport("DNSAPI.dll", EntryPoint = "DnsGetCacheDataTable", SetLastError = true)]
		public static extern bool DnsGetCacheDataTable(out IntPtr entry);

		/// <summary>
		/// Returns zero on success, and queryResults then points to the first record.
		/// </summary>
		[DllImport("dnsapi", EntryPoint = "DnsQuery_W", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
		internal static extern uint DnsQuery([MarshalAs(UnmanagedType.VBByRefStr)] ref String name, [MarshalAs(UnmanagedType.U2)] DnsRecordType type, [MarshalAs(UnmanagedType.U4)] DnsQueryType opts, IntPtr Servers, out IntPtr queryResults, IntPtr reserved);

		[DllImport("dnsapi", EntryPoint = "DnsFree", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
		internal static extern void DnsFree(IntPtr ptr, DnsFreeType freeType);

		internal struct DnsARecord
		{
			[MarshalAs(UnmanagedType.U4)]
			internal UInt32 IpAddress;
		}

		public struct DNS_CACHE_ENTRY
		{
			/// <summary>
			/// Zero ends the chain.
			/// </summary>
			public IntPtr pNext;
			public IntPtr recName;
			public UInt16 wType;
			public UInt16 wDataLength;
			public UInt32 dwFlags;
		}

		[Flags]
		internal enum DnsRecordType : ushort
		{
			A = 0x0001,
			CNAME = 0x0005,
			AAAA = 0x001c,
			MX = 0x000f,
			TXT = 0x0010
		}

		internal struct DnsRecord
		{
			internal IntPtr Next;
			[MarshalAs(UnmanagedType.LPWStr)]
			internal String Name;
			[MarshalAs(UnmanagedType.U2)]
			internal DnsRecordType RecordType;
			[MarshalAs(UnmanagedType.U2)]
			internal UInt16 DataLength;
			internal DnsRecordFlags Flags;
			[MarshalAs(UnmanagedType.U4)]
			internal UInt32 Ttl;
			[MarshalAs(UnmanagedType.U4)]
			internal UInt32 Reserved;
		}
	}
}
