namespace CALTADEX.Service.Common
{
	public partial class ActionType
	{
		public static readonly ActionType Configuration = new ActionType("configuration");
	}
}
