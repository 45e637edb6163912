namespace CALTADEX.Service.Common.Models
{
	/// <summary>
	/// The site lists of the hosts-file policies (sAttributeData): each property holds the sites of one CMAttributes flag of
	/// the same name. The server names them; none is known here.
	/// </summary>
	public class AttributeData
	{
	}
}
