namespace CALTADEX.Service.Common
{
	/// <summary>
	/// The data fields of an ops policy action (OpsActionDataFieldId).
	/// </summary>
	public enum OpsActionDataFieldType
	{
		Body = 1,
		OtherPolicy,
		ActionType,
		NetworkDirection,
		Message,
		Information,
		APIURL,
		RESTMethod,
		RESTHeaders,
		RESTPostContentType,
		RESTBody,
		WebhookURL,
		WebhookMethod,
		WebhookHeaders,
		WebhookContentType,
		WebhookBody
	}
}
