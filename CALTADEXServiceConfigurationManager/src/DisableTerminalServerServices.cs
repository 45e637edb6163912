using CALTADEX.Service.Common.Models;
using CALTADEX.Service.ConfigurationManager.UtilityObjects;

namespace CALTADEX.Service.ConfigurationManager
{
    /// <summary>
    /// Sets the Terminal Server (Remote Desktop) policy values the policy's RegistryValues hold, monitors and releases them as RegistryPolicies does.
    /// </summary>
    public class DisableTerminalServerServices : RegistryPolicies
    {
        public DisableTerminalServerServices(IRegistryUtil registryUtil, IEvroRiaAction evroRiaAction, IGlobalOps globalOps, IOSUtil oSUtil)
            : base(registryUtil, evroRiaAction, globalOps, oSUtil)
        {
        }
    }
}
