/*
 * Declares an agent with a settable debug flag and two boolean-returning entry points: one takes
 * an action type ID, the other a TWPolicy list.
 */
using System.Collections.Generic;
using CALTADEX.Service.Common.Models;

namespace CALTADEX.Service.ConfigurationManager
{
    public interface IConfigurationManagerAgent
    {
        bool IsDebugMode { get; set; }

        bool ProcessConfigurationManagerActionCommands(int serviceActionTypeID);
        bool ProcessCongfigurationManagerPolicies(List<TWPolicy> cmPolicies);
    }
}
