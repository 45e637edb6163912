/*
 * Plain record of four public string fields with no logic.
 */
namespace GalteRo
{
	public class BaseFile
	{
		/// <summary>
		/// Every field stays null until a caller assigns it.
		/// </summary>
		public string cert;
		public string hash;
		public string path;

		public string certSubject;

	}
}
