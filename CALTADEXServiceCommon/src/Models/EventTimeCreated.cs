using System;
using System.Xml.Serialization;

namespace CALTADEX.Service.Common.Models
{
	public class EventTimeCreated
	{
		[XmlAttribute] public DateTime SystemTime { get; set; }
	}
}
