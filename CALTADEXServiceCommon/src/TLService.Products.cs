using System;
using System.Collections.Generic;
using System.Linq;

namespace CALTADEX.Service.Common
{
	/// <summary>
	/// The products the organization has, as the server names them in the computer settings (Products).
	/// </summary>
	public static partial class TLService
	{
		public static bool HasApplicationAudit { get; set; }
		public static bool HasElevation { get; set; }
		public static bool HasDefaultDeny { get; set; }
		public static bool HasRingFencing { get; set; }
		public static bool HasStorageAudit { get; set; }
		public static bool HasStorageControl { get; set; }
		public static bool HasNetworkControl { get; set; }
		public static bool HasThreatOps { get; set; }
		public static bool HasConfigurationManagement { get; set; }
		public static bool HasBriteRen { get; set; }
		public static bool IsDebugMode => Debug;

		public static void SetProducts(List<string> products)
		{
			bool Has(string name) => products != null && products.Contains(name, StringComparer.OrdinalIgnoreCase);

			HasApplicationAudit = Has("ApplicationAudit");
			HasElevation = Has("Elevation");
			HasDefaultDeny = Has("DefaultDeny");
			HasRingFencing = Has("RingFencing");
			HasStorageAudit = Has("StorageAudit");
			HasStorageControl = Has("StorageControl");
			HasNetworkControl = Has("NetworkControl");
			HasThreatOps = Has("ThreatOps");
			HasConfigurationManagement = Has("ConfigurationManagement");
			HasBriteRen = Has("BriteRen");
		}
	}
}
