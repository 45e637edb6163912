using System.IO;
using System.Management;

namespace CALTADEX.Service.Common.Models
{
	/// <summary>
	/// A hard drive of the computer, known by its device serial number.
	/// </summary>
	public class HardDrive
	{
		public string DeviceSerialNumber { get; set; }
		public string DiskSerialNumber { get; set; }

		/// <summary>
		/// The drive letter with its colon, lower case ("c:").
		/// </summary>
		public string Path { get; set; }
		public DriveType DriveType { get; set; }
		public string FileSystem { get; set; }
		public string InterfaceType { get; set; }
		public string Model { get; set; } = string.Empty;

		public HardDrive()
		{
		}

		/// <summary>
		/// The drive of a Win32_Volume object (its DriveType numbers are those of System.IO.DriveType).
		/// </summary>
		public HardDrive(ManagementBaseObject volume)
		{
			Path = volume["DriveLetter"].ToSafeString().ToLower().Trim();
			DriveType = (DriveType)volume["DriveType"].ToSafeInt();
			FileSystem = volume["FileSystem"].ToSafeString().ToLower().Trim();
		}
	}
}
