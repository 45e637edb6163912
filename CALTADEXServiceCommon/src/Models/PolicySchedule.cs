using System;

namespace CALTADEX.Service.Common.Models
{
	/// <summary>
	/// A time window of a week day in which a policy applies (RegulartDay is the DayOfWeek number).
	/// </summary>
	public class PolicySchedule
	{
		public int RegulartDay { get; set; }
		public TimeSpan StartTime { get; set; }
		public TimeSpan EndTime { get; set; } = TimeSpan.FromDays(1);

		public bool IsPermitted(DateTime dateTime)
		{
			return (int)dateTime.DayOfWeek == RegulartDay && dateTime.TimeOfDay >= StartTime && dateTime.TimeOfDay <= EndTime;
		}
	}
}
