namespace CALTADEX.Service.Common
{
	/// <summary>
	/// What a change sent by the server does to the local copy.
	/// </summary>
	public enum TransactionType
	{
		Create = 1,
		Delete = 2
	}
}
