
namespace CALTADEX.Service.Common.Models
{
	/// <summary>
	/// An item sent for the risk lookup, with the id the answer is keyed by.
	/// </summary>
	public class UniqueEvroRiaItemDTO
	{
		public int Id { get; set; }
		public EvroRiaItemDTO Item { get; set; }

		public UniqueEvroRiaItemDTO(int id, EvroRiaItemDTO item)
		{
			Id = id;
			Item = item;
		}
	}
}
