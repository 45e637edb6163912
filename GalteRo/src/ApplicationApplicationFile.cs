/*
 * Pairs an application id string with a numeric file id, both defaulted.
 */
namespace GalteRo
{
    public class ApplicationApplicationFile
    {
        public string ApplicationId { get; set; } = string.Empty;
        public long ApplicationFileId { get; set; } = 0;
    }
}
