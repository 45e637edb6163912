namespace CALTADEX.Service.Common.Models
{
	/// <summary>
	/// A hard drive of the computer, known by its device serial number.
	/// </summary>
	public class HardDrive
	{
		public string DeviceSerialNumber { get; set; }
	}
}
