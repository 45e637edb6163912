namespace CALTADEX.Service.Common.Models
{
	/// <summary>
	/// A server url and its cost; the cheapest servers are used first.
	/// </summary>
	public class APIServer
	{
		public string name { get; set; }
		public int cost { get; set; }

		public override bool Equals(object obj) => obj is APIServer other && name == other.name && cost == other.cost;

		public override int GetHashCode() => (name ?? string.Empty).GetHashCode() ^ cost;
	}
}
