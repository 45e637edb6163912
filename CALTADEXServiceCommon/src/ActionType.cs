namespace CALTADEX.Service.Common
{
	/// <summary>
	/// The kinds of action the service reports; Value is the name an action carries in its actionType field.
	/// </summary>
	public partial class ActionType
	{
		public static readonly ActionType Execute = new ActionType("execute");

		public string Value { get; }

		private ActionType(string value)
		{
			Value = value;
		}

		public override string ToString() => Value;
	}
}
