using System;
using System.Runtime.InteropServices;
using System.Text;

namespace CALTADEX.Service.Utilities
{
	/// <summary>
	/// Windows calls of the service: terminal sessions, the service control manager, the workstation lock, file signatures and DOS device names.
	/// </summary>
	public static partial class WinApi
	{
		#region Terminal sessions
		public static readonly IntPtr WTS_CURRENT_SERVER_HANDLE = IntPtr.Zero;

		public enum WTS_CONNECTSTATE_CLASS
		{
			WTSActive, WTSConnected, WTSConnectQuery, WTSShadow, WTSDisconnected, WTSIdle, WTSListen, WTSReset, WTSDown, WTSInit
		}

		[StructLayout(LayoutKind.Sequential)]
		public struct WTS_SESSION_INFO
		{
			public int SessionID;
			[MarshalAs(UnmanagedType.LPStr)] public string pWinStationName;
			public WTS_CONNECTSTATE_CLASS State;
		}

		[DllImport("wtsapi32.dll", SetLastError = true)]
		public static extern int WTSEnumerateSessions(IntPtr hServer, int reserved, int version, out IntPtr ppSessionInfo, out int pCount);
		#endregion

		#region Service control manager
		public static class ServiceDesiredAccess
		{
			public const uint SC_MANAGER_ALL_ACCESS = 0xF003F;
		}

		public static class ServiceState
		{
			public const int SERVICE_STOPPED = 1;
			public const int SERVICE_STOP_PENDING = 3;
		}

		public static class ServiceControl
		{
			public const int SERVICE_CONTROL_STOP = 1;
		}

		[StructLayout(LayoutKind.Sequential)]
		public struct SERVICE_STATUS
		{
			public int dwServiceType;
			public int dwCurrentState;
			public int dwControlsAccepted;
			public int dwWin32ExitCode;
			public int dwServiceSpecificExitCode;
			public int dwCheckPoint;
			public int dwWaitHint;
		}

		[DllImport("advapi32.dll", SetLastError = true)]
		public static extern IntPtr OpenSCManager(IntPtr machineName, IntPtr databaseName, uint desiredAccess);

		[DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
		public static extern IntPtr OpenService(IntPtr hSCManager, string serviceName, uint desiredAccess);

		[DllImport("advapi32.dll", SetLastError = true)]
		public static extern bool QueryServiceStatus(IntPtr hService, ref SERVICE_STATUS status);

		[DllImport("advapi32.dll", SetLastError = true)]
		public static extern bool ControlService(IntPtr hService, int control, ref SERVICE_STATUS status);

		[DllImport("advapi32.dll", SetLastError = true)]
		public static extern bool StartService(IntPtr hService, int numServiceArgs, IntPtr serviceArgVectors);

		[DllImport("advapi32.dll", SetLastError = true)]
		public static extern bool CloseServiceHandle(IntPtr handle);
		#endregion

		[DllImport("user32.dll", SetLastError = true)]
		public static extern bool LockWorkStation();

		[DllImport("msi.dll", CharSet = CharSet.Unicode)]
		public static extern int MsiGetFileSignatureInformationW(string signedObjectPath, int flags, out MsiCertContext certContext, IntPtr hashData, IntPtr hashDataSize);

		[DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
		public static extern int QueryDosDevice(string deviceName, StringBuilder targetPath, int max);

		[DllImport("crypt32.dll", SetLastError = true)]
		public static extern bool CertFreeCertificateContext(IntPtr certContext);
	}

	/// <summary>
	/// A service control manager handle, closed on dispose.
	/// </summary>
	public sealed class ServiceSafeHandle : IDisposable
	{
		private IntPtr _handle;

		public ServiceSafeHandle(IntPtr handle)
		{
			_handle = handle;
		}

		public IntPtr get() => _handle;

		public void Dispose()
		{
			if (_handle != IntPtr.Zero) WinApi.CloseServiceHandle(_handle);
			_handle = IntPtr.Zero;
		}
	}

	/// <summary>
	/// The certificate context MsiGetFileSignatureInformation gives, freed on dispose.
	/// </summary>
	public sealed class MsiCertContext : SafeHandle
	{
		public MsiCertContext() : base(IntPtr.Zero, true)
		{
		}

		public override bool IsInvalid => handle == IntPtr.Zero;

		/// <summary>
		/// The encoded certificate (CERT_CONTEXT pbCertEncoded, cbCertEncoded).
		/// </summary>
		public byte[] getCertBuffer()
		{
			var encoded = Marshal.ReadIntPtr(handle, IntPtr.Size);
			var length = Marshal.ReadInt32(handle, IntPtr.Size * 2);
			var buffer = new byte[length];
			Marshal.Copy(encoded, buffer, 0, length);
			return buffer;
		}

		protected override bool ReleaseHandle() => WinApi.CertFreeCertificateContext(handle);
	}
}
