
namespace CALTADEX.Service.Common.Models
{
	/// <summary>
	/// The disk encryption a storage policy asks for (the action encryptionStatus: 0 not encrypted, 1 encrypted).
	/// </summary>
	public enum EncryptionOption
	{
		NotEncrypted = 0,
		Encrypted = 1,
		EncryptionAgnostic = 2
	}
}
