namespace CALTADEX.Service.Common.Models
{
	/// <summary>
	/// The Windows event ids the logon reporting reads (Security log; KernalBootTime from the System log).
	/// </summary>
	public enum EventSourceID
	{
		KernalBootTime = 12,
		UserLogonSuccess1 = 4624,
		UserLogonFail = 4625,
		UserLogonSuccess2 = 4648,
		UserLogonLock = 4800,
		UserLogonUnLock = 4801
	}
}
