using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace CALTADEX.Service.Common.Models
{
	/// <summary>
	/// A Windows event record as its XML reads.
	/// </summary>
	[XmlRoot("Event", Namespace = "http://schemas.microsoft.com/win/2004/08/events/event")]
	public class Event
	{
		[XmlElement("System")]
		public EventSystem System { get; set; } = new EventSystem();

		[XmlArray("EventData")]
		[XmlArrayItem("Data")]
		public List<EventDataItem> EventData { get; set; } = new List<EventDataItem>();

		public EvroRiaEventLogAction ToEventLogAction()
		{
			return new EvroRiaEventLogAction
			{
				EventId = (int)System.EventID,
				LogName = System.Channel,
				ProviderName = System.Provider?.Name,
				Computer = System.Computer,
				DateTime = System.TimeCreated?.SystemTime ?? DateTime.UtcNow,
				Level = System.LevelDisplayName,
				TaskCategory = System.TaskDisplayName,
				Opcode = System.Opcode,
				OpcodeDisplayName = System.OpcodeDisplayName,
				Keywords = System.KeywordsDisplayNames ?? new List<string>(),
				Message = System.Message,
				Username = System.Username,
				EventData = EventData.Where(d => !string.IsNullOrEmpty(d.Name)).GroupBy(d => d.Name).ToDictionary(g => g.Key, g => g.First().Value)
			};
		}
	}
}
