
namespace CALTADEX.Service.Common.Models
{
	/// <summary>
	/// What a change the server sends does to the local database row.
	/// </summary>
	public static class DbTransactionType
	{
		public const int INSERT = 1;
		public const int DELETE = 2;
	}
}
