using System;

namespace CALTADEX.Service.Common
{
	/// <summary>
	/// The file operations the driver reports (flags).
	/// </summary>
	[Flags]
	public enum OperationType
	{
		None = 0,
		Read = 1,
		Write = 2,
		Execute = 4,
		Delete = 8,
		SetSecurity = 16
	}
}
