using System;

namespace CALTADEX.Service.Common
{
	/// <summary>
	/// The decision of a policy on an item (an ActionID number) as the ops policies read it.
	/// </summary>
	public static class PolicyAction
	{
		public static string GetName(int policyAction) => Enum.IsDefined(typeof(ActionID), policyAction) ? ((ActionID)policyAction).ToString() : ActionID.Unknown.ToString();

		public static bool IsBlocked(int policyAction) => policyAction == (int)ActionID.Deny;
	}
}
