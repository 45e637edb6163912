using System;
using System.ServiceProcess;
using CALTADEX.Service.Logger;

namespace CALTADEX.Service.ConfigurationManager.UtilityObjects
{
    public class OSUtil : IOSUtil
    {
        private readonly IGlobalOps _globalOps;
        private readonly IRegistryUtil _registryUtil;

        public OSUtil(IGlobalOps globalOps, IRegistryUtil registryUtil)
        {
            _globalOps = globalOps;
            _registryUtil = registryUtil;
        }

        /// <summary>
        /// Test to see if the service exists by name
        /// </summary>
        /// <param name="serviceName">name of service</param>
        /// <returns>true if the service exists, false if it doesn't</returns>
        public bool ServiceExists(string serviceName)
        {
            bool bReturn = false;
            try
            {
                
                using (ServiceController sc = new ServiceController(serviceName))
                {
                    try
                    {
                        ServiceControllerStatus status = sc.Status;
                        return true;
                    }
                    catch (InvalidOperationException)
                    {
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                bReturn = false;
            }
            return bReturn;
        }

        /// <summary>
        /// Check and see if a specific service is running
        /// </summary>
        /// <param name="serviceName">A valid running Windows Service name</param>
        /// <returns>true if the service is running, false if it isn't</returns>
        public bool ServiceIsRunning(string serviceName)
        {
            bool bReturn;
            try
            {
                //First check to see if the service exists before we go any further
                if (!ServiceExists(serviceName)) { return false; }
                using (ServiceController sc = new ServiceController(serviceName))
                {
                    
                    return sc.Status.Equals(ServiceControllerStatus.Running);
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                bReturn = false;
            }
            return bReturn;
        }

        /// <summary>
        /// Attempts to start a provided service
        /// </summary>
        /// <param name="strServiceName">Service Name to start</param>
        /// <returns>true if all is good, false if not</returns>
        public bool StartService(string strServiceName)
        {
            bool bReturn;
            try
            {
                bool bRunning = ServiceIsRunning(strServiceName);
                if (!bRunning)
                {
                    using (ServiceController sc = new ServiceController(strServiceName))
                    {
                        sc.Start();
                    }
                }
                bReturn = true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                bReturn = false;
            }
            return bReturn;
        }

        /// <summary>
        /// Stop a specific service if it is running
        /// </summary>
        /// <param name="strServiceName">A valid running Windows Service name</param>
        /// <returns>
        /// True if the service could be stopped 
        /// False if the service could not be stopped
        /// </returns>
        public bool StopService(string strServiceName)
        {
            bool bReturn;
            try
            {
                Boolean bRunning = ServiceIsRunning(strServiceName);

                if (bRunning)
                {
                    using (ServiceController sc = new ServiceController(strServiceName))
                    {
                        if (sc.CanStop)
                            sc.Stop();
                        else
                            return false;
                    }
                }

                bReturn = true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                bReturn = false;
            }
            return bReturn;
        }

        /// <summary>
        /// Setup service registry properly based on provided event (normal delayed start or normal)
        /// </summary>
        /// <param name="serviceName">name of the service</param>
        /// <param name="serviceStartTypeID">1 - delayed automatic start, any other value is written as the service start type</param>
        /// <returns>true should the entry be made, false should not</returns>
        public bool SetServiceStartupType(string serviceName, int serviceStartTypeID)
        {
            bool bReturn = false;
            try
            {
                if (serviceStartTypeID == 1)
                {
                    bReturn = _registryUtil.SetRegistryValue("SYSTEM\\CurrentControlSet\\Services\\" + serviceName, "DelayedAutostart", "REG_DWORD", serviceStartTypeID);
                    if(bReturn)
                        bReturn = _registryUtil.SetRegistryValue("SYSTEM\\CurrentControlSet\\Services\\" + serviceName, "start", "REG_DWORD", 2);
                }
                else
                {
                    bReturn = _registryUtil.SetRegistryValue("SYSTEM\\CurrentControlSet\\Services\\" + serviceName, "start", "REG_DWORD", serviceStartTypeID);
                    if (bReturn && serviceStartTypeID == 2)
                        bReturn = _registryUtil.SetRegistryValue("SYSTEM\\CurrentControlSet\\Services\\" + serviceName, "DelayedAutostart", "REG_DWORD", 0);
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return bReturn;
        }

        /// <summary>
        /// Check to see if the service has been disabled by the operating system
        /// </summary>
        /// <param name="strServiceName">Target service name</param>
        /// <returns>True is service is disabled, false if it is not</returns>
        public bool ServiceIsDisabled(string strServiceName)
        {
            bool bReturn = false;

            try
            {
                object objValue = _registryUtil.GetRegistryValue("SYSTEM\\CurrentControlSet\\Services\\" + strServiceName, "start", false);
                if (objValue.ToString() == "4")
                    bReturn = true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                bReturn = false;
            }
            return bReturn;
        }

        public bool ServiceIsAutomatic(string strServiceName)
        {
            bool bReturn = false;
            try
            {
                object objValue = _registryUtil.GetRegistryValue("SYSTEM\\CurrentControlSet\\Services\\" + strServiceName, "start", false);
                if (objValue.ToString() == "2")
                    bReturn = true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                bReturn = false;
            }
            return bReturn;
        }
    }
}
