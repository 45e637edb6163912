using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace CALTADEX.Service.Common.Models
{
	/// <summary>
	/// The System part of an event record, with the display texts the reader adds.
	/// </summary>
	public class EventSystem
	{
		public EventProvider Provider { get; set; }
		public long EventID { get; set; }
		public byte Level { get; set; }
		public int Task { get; set; }
		public byte Opcode { get; set; }
		public EventTimeCreated TimeCreated { get; set; }
		public long EventRecordID { get; set; }
		public string Channel { get; set; }
		public string Computer { get; set; }

		[XmlIgnore] public string Message { get; set; }
		[XmlIgnore] public string LevelDisplayName { get; set; }
		[XmlIgnore] public string TaskDisplayName { get; set; }
		[XmlIgnore] public string OpcodeDisplayName { get; set; }
		[XmlIgnore] public string Username { get; set; }
		[XmlIgnore] public List<string> KeywordsDisplayNames { get; set; }
	}
}
