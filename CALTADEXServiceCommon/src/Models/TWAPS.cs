namespace CALTADEX.Service.Common.Models
{
	/// <summary>
	/// A local administrator password the server made for the computer.
	/// </summary>
	public class TWAPS
	{
		public string TWAPSPassword { get; set; }
	}
}
