using System;
using System.Xml.Serialization;

namespace CALTADEX.Service.Common.Models
{
	public class EventDataItem
	{
		[XmlAttribute] public string Name { get; set; }
		[XmlText] public string Value { get; set; }
	}
}
