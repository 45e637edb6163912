using System;

namespace CALTADEX.Service.Common.Models
{
	/// <summary>
	/// An action a configuration manager policy reports.
	/// </summary>
	public interface IEvroRiaAction
	{
		string actionType { get; set; }
		int actionid { get; set; }
		string policyid { get; set; }
		string policyName { get; set; }
		string applicationName { get; set; }
		string processName { get; set; }
		string fullpath { get; set; }
		string notes { get; set; }
		string username { get; set; }
		DateTime datetime { get; set; }
		bool logAction { get; set; }
	}
}
