using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using CALTADEX.Service.Common;
using CALTADEX.Service.Common.Models;
using CALTADEX.Service.ConfigurationManager.UtilityObjects;
using CALTADEX.Service.Utilities;

namespace CALTADEX.Service.ConfigurationManager
{
    public class TLConfigurationManager
    {
        public static bool ProcessingPoliciesLock;
        public static IServiceProvider _serviceProvider;
        public static IConfigurationManagerAgent _configMgrAgent;


        /// <summary>
        /// This method with take in a list of policies, and determine which need to apply.
        /// It can then determine if they are applying or removing policy configuration and pass to the proper object.
        /// </summary>
        /// <param name="cmPolicies">A list of TWPolicy objects to process</param>
        /// <returns>True or false for success condition</returns>
        public static bool ProcessConfiguationManagerPolicies(List<TWPolicy> cmPolicies)
        {
            bool bRet = false;
            try
            {
                if (_serviceProvider == null)
                {
                    _serviceProvider = ConfigureTransientService();
                }
                if (_configMgrAgent == null)
                {
                    _configMgrAgent = _serviceProvider.GetService<IConfigurationManagerAgent>();
                }
                bRet = _configMgrAgent.ProcessCongfigurationManagerPolicies(cmPolicies);
            }
            catch (Exception ex)
            {
                Logger.Log.Exception(ex);
                bRet = false;
            }
            return bRet;
        }

        /// <summary>
        /// This method is called by the modules full of Policy Action items to perform the action inside it's own class.
        /// </summary>
        /// <param name="serviceActionTypeID">int representing the ActionType enum</param>
        /// <returns>True or false for success condition</returns>
        public static bool ProcessConfigurationManagerActionCommands(int serviceActionTypeID)
        {
            bool bRet = false;
            if (_serviceProvider == null)
            {
                _serviceProvider = ConfigureTransientService();
            }
            if (_configMgrAgent == null)
            {
                _configMgrAgent = _serviceProvider.GetService<IConfigurationManagerAgent>();
            }
            try
            {
                bRet = _configMgrAgent.ProcessConfigurationManagerActionCommands(serviceActionTypeID);
            }
            catch (Exception ex)
            {
                Logger.Log.Exception(ex);
            }
            return bRet;
        }

        /// <summary>
        /// Execute an action in the service to store in the action queue table.
        /// </summary>
        /// <param name="tlactionLog">An ActionLog object of type IEvroRiaAction that has all the logging for the specific action being taken.</param>
        public static void AddToActionQueue(IEvroRiaAction tlactionLog)
        {
            try
            {
                tlactionLog.actionType = ActionType.Configuration.Value;
                tlactionLog.actionid = (int)ActionID.Permit;
                tlactionLog.username = Cache.CurrentUserName;
                tlactionLog.datetime = DateTime.UtcNow;
                tlactionLog.logAction = true;
                ActionHelper.AddToActionQueue(((EvroRiaAction)tlactionLog).Copy());
            }
            catch (Exception ex)
            {
                Logger.Log.Exception(ex);
            }
        }

        /// <summary>
        /// This method will build the dependency injection service.  
        /// </summary>
        /// <returns>An instantiated service provider to be used in the system main code</returns>
        private static IServiceProvider ConfigureTransientService()
        {
            // Get the ServiceCollection
            var service = new ServiceCollection();

            // Add services
            service.AddTransient<IConfigurationManagerAgent, ConfigurationManagerAgent>();
            service.AddTransient<IGlobalOps, GlobalOps>();
            service.AddTransient<IRegistryUtil, RegistryUtil>();
            service.AddTransient<IOSUtil, OSUtil>();
            service.AddTransient<ITWPolicy, TWPolicy>();
            service.AddTransient<ITWAction, TWAction>();
            service.AddTransient<IConfigMgrHelper, ConfigMgrHelper>();

            service.AddTransient<IHealthCenterAlert, HealthCenterAlert>();
            service.AddTransient<IDecryptUtil, DecryptUtil>();

            service.AddTransient<IServiceUtil, ServiceUtil>();
            service.AddTransient<IEvroRiaAction, EvroRiaAction>();

            service.AddTransient<IEventLogHandler, EventLogHandler>();

            #region Matching Services
            //
            // Register every ITWPolicyRepository and ITWActionRepository implementation in this assembly as a transient service
            //
            var executingAssemblyForIPolicy = Assembly.GetExecutingAssembly();
            var twPolicyType = typeof(ITWPolicyRepository);
            var matchingPolicies = executingAssemblyForIPolicy.GetTypes().Where(type => twPolicyType.IsAssignableFrom(type) && (!type.IsInterface));
            foreach (var t in matchingPolicies)
            {
                service.Add(new Microsoft.Extensions.DependencyInjection.ServiceDescriptor(twPolicyType, t, Microsoft.Extensions.DependencyInjection.ServiceLifetime.Transient));
            }

            var twActionType = typeof(ITWActionRepository);
            var matchingActions = executingAssemblyForIPolicy.GetTypes().Where(type => twActionType.IsAssignableFrom(type) && (!type.IsInterface));
            foreach (var t in matchingActions)
            {
                service.Add(new Microsoft.Extensions.DependencyInjection.ServiceDescriptor(twActionType, t, Microsoft.Extensions.DependencyInjection.ServiceLifetime.Transient));
            }
            #endregion
            return service.BuildServiceProvider();
        }
    }
}
