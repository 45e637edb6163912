namespace CALTADEX.Service.Common
{
	/// <summary>
	/// A bool that may be unknown.
	/// </summary>
	public enum Tribool
	{
		kUnknown = 0,
		kFalse = 1,
		kTrue = 2
	}
}
