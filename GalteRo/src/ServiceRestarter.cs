/*
 * Restarts a running Windows service through the service control manager: it opens the manager and
 * the service, checks the status, sends a stop, waits while the stop is pending, then starts the
 * service again. If opening, querying or stopping fails, the call returns silently without a
 * restart, and the using blocks release both handles.
 */
using System;
using System.Threading;
using CALTADEX.Service.Utilities;

namespace GalteRo
{
    public static class ServiceRestarter
    {
        public static void Restart(string serviceName)
        {
            using (ServiceSafeHandle hSCManager = new ServiceSafeHandle(WinApi.OpenSCManager(IntPtr.Zero, IntPtr.Zero, WinApi.ServiceDesiredAccess.SC_MANAGER_ALL_ACCESS)))
            {
                if (hSCManager.get() == IntPtr.Zero)
                {
                    return;
                }

                using (ServiceSafeHandle hService = new ServiceSafeHandle(WinApi.OpenService(hSCManager.get(), serviceName, WinApi.ServiceDesiredAccess.SC_MANAGER_ALL_ACCESS)))
                {

                    if (hService.get() == IntPtr.Zero)
                    {
                        return;
                    }

                    WinApi.SERVICE_STATUS status = new WinApi.SERVICE_STATUS();
                    if (!WinApi.QueryServiceStatus(hService.get(), ref status))
                    {
                        return;
                    }

                    // A service that is already stopped or stopping is left alone, so this never
                    // starts a service that was not running.
                    if (status.dwCurrentState == WinApi.ServiceState.SERVICE_STOPPED ||
                        status.dwCurrentState == WinApi.ServiceState.SERVICE_STOP_PENDING)
                    {
                        return;
                    }

                    if (!WinApi.ControlService(hService.get(), WinApi.ServiceControl.SERVICE_CONTROL_STOP, ref status))
                    {
                        return;
                    }

                    // ControlService refreshes status, and the loop keeps polling every half
                    // second only while the state is stop-pending. It has no timeout and exits on
                    // any other state.
                    while (status.dwCurrentState != WinApi.ServiceState.SERVICE_STOPPED &&
                            status.dwCurrentState == WinApi.ServiceState.SERVICE_STOP_PENDING)
                    {
                        Thread.Sleep(500); //half a second
                        if (!WinApi.QueryServiceStatus(hService.get(), ref status))
                        {
                            return;
                        }
                    }

                    // StartService is called with no arguments, and its result is not checked.
                    WinApi.StartService(hService.get(), 0, IntPtr.Zero);
                }
            }
        }
    }
}
