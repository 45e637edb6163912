namespace CALTADEX.Service.Common
{
	/// <summary>
	/// The actions the server asks the service to do at check-in.
	/// </summary>
	public enum ServiceActionType
	{
		RebuildAppsDatabase = 1,
		RebuildAzureADDatabase,
		RebuildCoreDatabase,
		RebuildTags,
		Restart,
		ScreenLockComputer,
		UnlockComputer,
		UnisolateComputer,
		ResolvedHealthCenterAlert,
		UploadMemoryDump,
		UploadLogFiles,
		UploadAgentFile,
		ResolveOpsActions,
		RebuildOpsDatabase,
		RemediationServiceState,
		DeleteFile
	}
}
