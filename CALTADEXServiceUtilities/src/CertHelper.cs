using System.Security.Cryptography.X509Certificates;

namespace CALTADEX.Service.Utilities
{
	public static partial class CertHelper
	{
		/// <summary>
		/// All certificates in the data: a single certificate, or a PKCS#7 / Authenticode signature holding several.
		/// </summary>
		public static X509Certificate2Collection GetAllCertificates(byte[] data)
		{
			var certificates = new X509Certificate2Collection();
			certificates.Import(data);
			return certificates;
		}
	}
}
