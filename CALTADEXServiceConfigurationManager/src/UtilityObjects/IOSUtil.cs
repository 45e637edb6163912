/*
 * Declares Windows service checks and controls that are addressed by service name and each return
 * a bool.
 */
namespace CALTADEX.Service.ConfigurationManager.UtilityObjects
{
    public interface IOSUtil
    {
        bool ServiceExists(string strServiceName);
        bool ServiceIsAutomatic(string strServiceName);
        bool ServiceIsDisabled(string strServiceName);
        bool ServiceIsRunning(string strServiceName);
        /// <summary>
        /// This is the only member that takes a numeric start type ID in addition to the name.
        /// </summary>
        bool SetServiceStartupType(string serviceName, int serviceStartTypeID);
        bool StartService(string strServiceName);
        bool StopService(string strServiceName);
    }
}
