/*
 * Looks an IPv4 address up in the resolver cache: every cached A name is queried cache-only and its
 * records compared with the address. An address not in the cache, or a cache that can't be read,
 * gives an empty name.
 */
namespace DnsGetCache
{
	using System;
	using System.Net;
	using System.Runtime.InteropServices;

	internal enum DnsFreeType
	{
		DnsFreeFlat = 0,
		DnsFreeRecordList = 1,
		DnsFreeParsedMessageFields = 2
	}

	[Flags]
	internal enum DnsRecordFlags : uint
	{
		SectionAnswer = 1,
		SectionAuthority = 2,
		SectionAdditional = 3,
		Delete = 4,
		CharSetUnicode = 8,
		CharSetUtf8 = 16,
		CharSetAnsi = 24
	}

	public static class DnsCache
	{
		public static string GetHostByIp(IPAddress ipAddress)
		{
			try
			{
				if (!WinApi.DnsGetCacheDataTable(out IntPtr entryPointer))
					return "";
				while (entryPointer != IntPtr.Zero)
				{
					WinApi.DNS_CACHE_ENTRY entry = Marshal.PtrToStructure<WinApi.DNS_CACHE_ENTRY>(entryPointer);
					entryPointer = entry.pNext;
					if (entry.wType != (ushort)WinApi.DnsRecordType.A)
						continue;
					string name = Marshal.PtrToStringUni(entry.recName);
					if (IsAddressOf(name, ipAddress))
						return name;
				}
			}
			catch (Exception)
			{
			}
			return "";
		}

		private static bool IsAddressOf(string name, IPAddress ipAddress)
		{
			if (WinApi.DnsQuery(ref name, WinApi.DnsRecordType.A, WinApi.DnsQueryType.CACHE_ONLY, IntPtr.Zero, out IntPtr results, IntPtr.Zero) != 0)
				return false;
			try
			{
				for (IntPtr recordPointer = results; recordPointer != IntPtr.Zero;)
				{
					WinApi.DnsRecord record = Marshal.PtrToStructure<WinApi.DnsRecord>(recordPointer);
					if (record.RecordType == WinApi.DnsRecordType.A)
					{
						WinApi.DnsARecord a = Marshal.PtrToStructure<WinApi.DnsARecord>(recordPointer + Marshal.SizeOf<WinApi.DnsRecord>());
						if (new IPAddress(a.IpAddress).Equals(ipAddress))
							return true;
					}
					recordPointer = record.Next;
				}
			}
			finally
			{
				WinApi.DnsFree(results, DnsFreeType.DnsFreeRecordList);
			}
			return false;
		}
	}
}
