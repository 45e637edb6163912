/*
 * Declares service helpers: an existence check, two dedicated install calls, and a toggle that
 * takes a name and a boolean action flag.
 */
namespace CALTADEX.Service.ConfigurationManager.UtilityObjects
{
    public interface IServiceUtil
    {
        bool ServiceExists(string serviceName);
        bool InstallDiagtrack();
        bool InstallDmwappushservice();
        bool ToggleService(string serviceName, bool serviceAction);
    }
}
