/*
 * Selects whether a log file's age comes from its creation time or its name.
 */
namespace CALTADEX.Service.Logger.Cleanup
{
    public enum DeleteBy
    {
        CreationDate,
        DateFromName
    }
}
