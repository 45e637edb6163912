using CALTADEX.Service.Common;
using CALTADEX.Service.Common.Models;

namespace CALTADEX.Service.Utilities
{
	public static partial class ActionHelper
	{
		/// <summary>
		/// Queues an action for the next upload.
		/// </summary>
		public static void AddToActionQueue(EvroRiaAction action)
		{
			if (action != null) Cache.ActionQueue.Enqueue(action);
		}
	}
}
