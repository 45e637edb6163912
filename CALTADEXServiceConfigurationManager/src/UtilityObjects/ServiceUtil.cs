using CALTADEX.Service.Utilities;

namespace CALTADEX.Service.ConfigurationManager.UtilityObjects
{
    /// <summary>
    /// Services a policy removes and puts back (the telemetry services), on top of OSUtil's service control.
    /// </summary>
    public class ServiceUtil : IServiceUtil
    {
        private readonly IOSUtil _osUtil;

        public ServiceUtil(IOSUtil osUtil)
        {
            _osUtil = osUtil;
        }

        public bool ServiceExists(string serviceName)
        {
            return _osUtil.ServiceExists(serviceName);
        }

        /// <summary>
        /// Creates the Connected User Experiences and Telemetry service again (svchost group utcsvc).
        /// </summary>
        public bool InstallDiagtrack()
        {
            return ServiceExists("diagtrack") || WinApi.RunServiceControl("create diagtrack binPath= \"%SystemRoot%\\System32\\svchost.exe -k utcsvc -p\" start= auto obj= LocalSystem DisplayName= \"Connected User Experiences and Telemetry\"");
        }

        /// <summary>
        /// Creates the WAP push message routing service again (svchost group netsvcs).
        /// </summary>
        public bool InstallDmwappushservice()
        {
            return ServiceExists("dmwappushservice") || WinApi.RunServiceControl("create dmwappushservice binPath= \"%SystemRoot%\\System32\\svchost.exe -k netsvcs -p\" start= demand obj= LocalSystem DisplayName= \"Device Management Wireless Application Protocol (WAP) Push message Routing Service\"");
        }

        /// <summary>
        /// Starts (true) or stops (false) a service.
        /// </summary>
        public bool ToggleService(string serviceName, bool serviceAction)
        {
            return serviceAction ? _osUtil.StartService(serviceName) : _osUtil.StopService(serviceName);
        }
    }
}
