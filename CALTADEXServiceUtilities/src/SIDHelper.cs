using System;
using System.Security.Principal;
using CALTADEX.Service.Logger;

namespace CALTADEX.Service.Utilities
{
	public partial class SIDHelper
	{
		/// <summary>
		/// The SID of an account name (user or DOMAIN\user); empty when the account is not known.
		/// </summary>
		public static string GetSidFromUsername(string username)
		{
			if (string.IsNullOrWhiteSpace(username)) return string.Empty;

			try
			{
				return ((SecurityIdentifier)new NTAccount(username).Translate(typeof(SecurityIdentifier))).Value;
			}
			catch (Exception ex)
			{
				Log.Warning($"No SID for user {username}: {ex.Message}");
				return string.Empty;
			}
		}
	}
}
