namespace CALTADEX.Service.Common
{
	/// <summary>
	/// Country values: GeoType names the form of a location (its value is the Windows GEOCLASS type), Countries the ISO2 codes.
	/// </summary>
	public static class CommonEnums
	{
		public static class CountryEnum
		{
			public enum GeoType
			{
				ISO2 = 4,
				ISO3 = 5
			}
		}

		public enum Countries
		{
			DE
		}
	}
}
