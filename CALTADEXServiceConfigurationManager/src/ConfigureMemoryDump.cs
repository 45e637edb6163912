using CALTADEX.Service.Common.Models;
using CALTADEX.Service.ConfigurationManager.UtilityObjects;

namespace CALTADEX.Service.ConfigurationManager
{
    /// <summary>
    /// Sets the crash dump (CrashControl) values the policy's RegistryValues hold, monitors and releases them as RegistryPolicies does.
    /// </summary>
    public class ConfigureMemoryDump : RegistryPolicies
    {
        public ConfigureMemoryDump(IRegistryUtil registryUtil, IEvroRiaAction evroRiaAction, IGlobalOps globalOps, IOSUtil oSUtil)
            : base(registryUtil, evroRiaAction, globalOps, oSUtil)
        {
        }
    }
}
