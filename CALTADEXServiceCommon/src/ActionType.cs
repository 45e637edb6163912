using System.Collections.Generic;
using System.Linq;

namespace CALTADEX.Service.Common
{
	/// <summary>
	/// The kinds of action the service reports; Value is the name an action carries in its actionType field, Id its number.
	/// </summary>
	public partial class ActionType
	{
		// filled by the constructor: the fields of the other partial files may be set up before this file's
		private static List<ActionType> _all;

		public static readonly ActionType None = new ActionType("none", 0);
		public static readonly ActionType Execute = new ActionType("execute", 1);
		public static readonly ActionType Install = new ActionType("install", 2);
		public static readonly ActionType Elevate = new ActionType("elevate", 3);
		public static readonly ActionType Elevation = new ActionType("elevation", 4);
		public static readonly ActionType Read = new ActionType("read", 5);
		public static readonly ActionType Write = new ActionType("write", 6);
		public static readonly ActionType Delete = new ActionType("delete", 7);
		public static readonly ActionType Network = new ActionType("network", 8);
		public static readonly ActionType OSEventLog = new ActionType("oseventlog", 9);
		public static readonly ActionType Baseline = new ActionType("baseline", 10);
		public static readonly ActionType Alert = new ActionType("alert", 11);
		public static readonly ActionType DisableOpsAlerts = new ActionType("disableopsalerts", 12);

		public string Value { get; }
		public int Id { get; }

		private ActionType(string value, int id = -1)
		{
			Value = value;
			Id = id;
			(_all ??= new List<ActionType>()).Add(this);
		}

		public override string ToString() => Value;

		public static explicit operator int(ActionType actionType) => actionType.Id;

		public static implicit operator string(ActionType actionType) => actionType?.Value;

		/// <summary>
		/// The action type of the number, None when the number is not known.
		/// </summary>
		public static ActionType FindByID(int id) => _all.FirstOrDefault(a => a.Id == id) ?? None;

		public static ActionType FindByValue(string value) => _all.FirstOrDefault(a => string.Equals(a.Value, value, System.StringComparison.OrdinalIgnoreCase)) ?? None;

		/// <summary>
		/// True for the file actions whose ops results may be cached by file path.
		/// </summary>
		public static bool IsOpsCacheableAction(string value) => value.IsIn(Execute.Value, Install.Value, Elevate.Value, Elevation.Value, Read.Value, Write.Value, Delete.Value);

		public static bool IsWriteAction(string value) => value.IsIn(Write.Value, Delete.Value);
	}
}
