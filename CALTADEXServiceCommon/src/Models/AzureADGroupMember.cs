
namespace CALTADEX.Service.Common.Models
{
	/// <summary>
	/// A change of the Azure AD group members the server sends; TransactionType 2 deletes it.
	/// </summary>
	public class AzureADGroupMember
	{
		public string AzureGroupMemberId { get; set; }
		public string GroupMemberSHA { get; set; }
		public int TransactionType { get; set; }
		public string RelatedAzureGroupMemberId { get; set; }
	}
}
