/*
 * Starts a program as the user whose token is given, on that user's interactive desktop and with
 * that user's environment.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;

namespace GalteRo
{
	public class ExternalProcess
	{
		private const int CREATE_UNICODE_ENVIRONMENT = 0x00000400;

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		private struct STARTUPINFO
		{
			public int cb;
			public string lpReserved;
			public string lpDesktop;
			public string lpTitle;
			public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
			public short wShowWindow, cbReserved2;
			public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
		}

		[StructLayout(LayoutKind.Sequential)]
		private struct PROCESS_INFORMATION
		{
			public IntPtr hProcess, hThread;
			public int dwProcessId, dwThreadId;
		}

		[DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		private static extern bool CreateProcessAsUser(IntPtr hToken, string lpApplicationName, string lpCommandLine, IntPtr lpProcessAttributes, IntPtr lpThreadAttributes, bool bInheritHandles, int dwCreationFlags, IntPtr lpEnvironment, string lpCurrentDirectory, ref STARTUPINFO lpStartupInfo, out PROCESS_INFORMATION lpProcessInformation);

		[DllImport("userenv.dll", SetLastError = true)]
		private static extern bool CreateEnvironmentBlock(out IntPtr lpEnvironment, IntPtr hToken, bool bInherit);

		[DllImport("userenv.dll", SetLastError = true)]
		private static extern bool DestroyEnvironmentBlock(IntPtr lpEnvironment);

		[DllImport("kernel32.dll", SetLastError = true)]
		private static extern bool CloseHandle(IntPtr hObject);

		public ExternalProcess(string path, IntPtr userToken)
		{
			if (!CreateEnvironmentBlock(out IntPtr environment, userToken, false))
				throw new Win32Exception(Marshal.GetLastWin32Error());
			try
			{
				var startupInfo = new STARTUPINFO { cb = Marshal.SizeOf<STARTUPINFO>(), lpDesktop = @"winsta0\default" };
				if (!CreateProcessAsUser(userToken, path, null, IntPtr.Zero, IntPtr.Zero, false, CREATE_UNICODE_ENVIRONMENT, environment, Path.GetDirectoryName(path), ref startupInfo, out PROCESS_INFORMATION processInfo))
					throw new Win32Exception(Marshal.GetLastWin32Error());
				CloseHandle(processInfo.hThread);
				CloseHandle(processInfo.hProcess);
			}
			finally
			{
				DestroyEnvironmentBlock(environment);
			}
		}
	}
}
