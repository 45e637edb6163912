using System;
using System.Security.Cryptography;
using System.Text;

namespace CALTADEX.Service.Common
{
	/// <summary>
	/// Checks the Validation header of a server response: the Base64 HMAC-SHA256 of the body, keyed with the computer's private key.
	/// </summary>
	public static partial class WebResponseValidator
	{
		/// <summary>
		/// The key the server gave the computer when it registered.
		/// </summary>
		public static string PrivateKey { get; set; }

		public static bool GetIsWebResponseValid(string body, string validationHeader)
		{
			if (string.IsNullOrEmpty(PrivateKey) || string.IsNullOrEmpty(validationHeader) || body == null)
				return false;

			try
			{
				using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(PrivateKey)))
				{
					var expected = hmac.ComputeHash(Encoding.UTF8.GetBytes(body));
					var given = Convert.FromBase64String(validationHeader.Trim());
					if (given.Length != expected.Length) return false;

					var difference = 0;
					for (var i = 0; i < expected.Length; i++)
						difference |= expected[i] ^ given[i];
					return difference == 0;
				}
			}
			catch (FormatException)
			{
				return false;
			}
		}
	}
}
