using System;
using CALTADEX.Service.Logger;
using Microsoft.Win32;

namespace CALTADEX.Service.Common
{
	/// <summary>
	/// Keeps the private key in the service's registry key (HKLM\SOFTWARE\EvroRia, PrivateKey).
	/// </summary>
	public static partial class WebResponseValidator
	{
		private const string KeyPath = @"SOFTWARE\EvroRia";
		private const string KeyValueName = "PrivateKey";

		/// <summary>
		/// Reads the stored key into PrivateKey.
		/// </summary>
		public static void LoadPrivateKey()
		{
			try
			{
				using (var key = Registry.LocalMachine.OpenSubKey(KeyPath))
					PrivateKey = key?.GetValue(KeyValueName) as string;
			}
			catch (Exception ex)
			{
				Log.Exception(ex);
			}
		}

		/// <summary>
		/// Stores the key; true when it was written.
		/// </summary>
		public static bool SavePrivateKey(string privateKey)
		{
			if (string.IsNullOrEmpty(privateKey)) return false;

			try
			{
				using (var key = Registry.LocalMachine.CreateSubKey(KeyPath))
					key.SetValue(KeyValueName, privateKey, RegistryValueKind.String);
				return true;
			}
			catch (Exception ex)
			{
				Log.Exception(ex);
				return false;
			}
		}
	}
}
