
namespace CALTADEX.Service.Common.Models
{
	/// <summary>
	/// The settings of the organization the computer belongs to (Reg.OrganizationSettings).
	/// </summary>
	public class OrganizationSetting
	{

	}
}
