using System;
using System.Xml.Serialization;

namespace CALTADEX.Service.Common.Models
{
	public class EventProvider
	{
		[XmlAttribute] public string Name { get; set; }
	}
}
