using System;
using System.Collections.Concurrent;
using System.Security.Principal;
using CALTADEX.Service.Common;

namespace CALTADEX.Service.Utilities
{
	/// <summary>
	/// An instance keeps the SIDs and account names it translated.
	/// </summary>
	public partial class SIDHelper
	{
		private readonly ConcurrentDictionary<string, string> _names = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		private readonly ConcurrentDictionary<string, string> _sids = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);

		/// <summary>
		/// The account name (DOMAIN\user) of a SID in text; the SID itself when it can't be translated, empty for none.
		/// </summary>
		public string GetSidFriendlyName(string sid)
		{
			if (string.IsNullOrWhiteSpace(sid)) return string.Empty;

			return _names.GetOrAdd(sid, s =>
			{
				try
				{
					return ServiceHelper.GetUsernameFromSID(new SecurityIdentifier(s));
				}
				catch (ArgumentException)
				{
					return s;
				}
			});
		}

		/// <summary>
		/// The SID of an account name; empty when the account is not known.
		/// </summary>
		public string GetSidByUserName(string username)
		{
			if (string.IsNullOrWhiteSpace(username)) return string.Empty;

			var sid = GetSidFromUsername(username);
			if (!string.IsNullOrEmpty(sid)) _sids[username] = sid;
			return _sids.TryGetValue(username, out var known) ? known : string.Empty;
		}
	}
}
