namespace CALTADEX.Service.Common
{
	/// <summary>
	/// The actions of an ops policy (OpsActionId).
	/// </summary>
	public enum OpsActionType
	{
		EnableApplicationPolicy = 1,
		DisableApplicationPolicy,
		EnableStoragePolicy,
		DisableStoragePolicy,
		EnableNetworkControlPolicy,
		DisableNetworkControlPolicy,
		IsolateMachine,
		LockdownMachine,
		CallRestAPI,
		CallRestAPIClient,
		CallWebhook,
		CallWebhookClient,
		SendEmail,
		CreateTicket,
		SendTeamsAlert,
		SendLineMessage,
		IncreaseThreatLevel,
		Alert
	}
}
