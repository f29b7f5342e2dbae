/*
 * Reads and changes Windows service settings: status, start mode, starting a service, and setting
 * its start type through the service control manager API. Every method catches and logs its own
 * exceptions, so callers get a fallback value (Stopped or Disabled) or nothing instead of an
 * exception. Changing the start type needs rights to change the service's configuration.
 */
using System;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using log4net;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Service
{
    public static class WindowsServiceManager
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof (WindowsServiceManager));

        private const uint SC_MANAGER_CONNECT = 0x00000001;
        private const uint SERVICE_QUERY_CONFIG = 0x00000001;
        private const uint SERVICE_CHANGE_CONFIG = 0x00000002;
        /// <summary>
        /// Passed for a numeric setting, SERVICE_NO_CHANGE tells ChangeServiceConfig to leave that
        /// setting as it is.
        /// </summary>
        private const uint SERVICE_NO_CHANGE = 0xffffffff;

        [DllImport("advapi32.dll", EntryPoint = "OpenSCManager", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern IntPtr OpenSCManager(string machineName, string databaseName, uint dwAccess);

        [DllImport("advapi32.dll", EntryPoint = "OpenService", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern IntPtr OpenService(IntPtr hSCManager, string lpServiceName, uint dwDesiredAccess);

        /// <summary>
        /// Null string and dependency arguments also leave those settings unchanged, so the call
        /// below changes only the start type.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "ChangeServiceConfig", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool ChangeServiceConfig(IntPtr hService, uint nServiceType, uint nStartType,
            uint nErrorControl, string lpBinaryPathName, string lpLoadOrderGroup, IntPtr lpdwTagId,
            [In] char[] lpDependencies, string lpServiceStartName, string lpPassword, string lpDisplayName);

        [DllImport("advapi32.dll")]
        private static extern int CloseServiceHandle(IntPtr hSCObject);

        /// <summary>
        /// Failures, such as a missing service or lack of rights, are logged and not rethrown, so
        /// the caller cannot tell whether the change took effect.
        /// </summary>
        public static void ChangeServiceStartType(string serviceName, ServiceStartMode startTypeOption)
        {
            try
            {
                var hSCManager = OpenSCManager(null, null, SC_MANAGER_CONNECT);
                if (hSCManager == IntPtr.Zero)
                {
                    throw new Exception(
                        string.Format("Error while obtain a handle to the service control manager database."));
                }

                var hService = OpenService(hSCManager, serviceName, SERVICE_QUERY_CONFIG | SERVICE_CHANGE_CONFIG);
                if (hService == IntPtr.Zero)
                {
                    throw new Exception(string.Format("Error while obtain a handle to service \"{0}\".", serviceName));
                }

                // ServiceStartMode values equal the Win32 start types, so the cast passes them
                // straight through: Automatic is 2, Manual 3, Disabled 4.
                if (!ChangeServiceConfig(hService, SERVICE_NO_CHANGE, (uint) startTypeOption, SERVICE_NO_CHANGE,
                    null,
                    null, IntPtr.Zero, null, null, null, null))
                {
                    // GetLastWin32Error gives the real error here because the import sets
                    // SetLastError.
                    throw new Exception(
                        string.Format(
                            "Error while update service configuration for service \"{0}\". ChangeServiceConfig returned error {1}.",
                            serviceName, Marshal.GetLastWin32Error()));
                }

                if (hSCManager != IntPtr.Zero)
                {
                    CloseServiceHandle(hSCManager);
                }
                if (hService != IntPtr.Zero)
                {
                    CloseServiceHandle(hService);
                }
            }
            catch (Exception e)
            {
                LOG.Error(e);
            }
        }

        /// <summary>
        /// Returns Stopped whenever the status cannot be read, for example when the service is not
        /// installed, so Stopped alone does not show that the service exists.
        /// </summary>
        public static ServiceControllerStatus GetServiceControllerStatus(string serviceName)
        {
            try
            {
                var sc = new ServiceController(serviceName);
                if (sc != null)
                {
                    // Status queries the service at this point; the constructor above does not
                    // check that the service exists.
                    return sc.Status;
                }
            }
            catch (Exception e)
            {
                LOG.Error(string.Format("Error while getting ServiceControllerStatus for service : {0}, Due to which it sending ServiceStatus : {1} \nException : {2}",
                            serviceName, Convert.ToString(ServiceControllerStatus.Stopped), e));
            }
            return ServiceControllerStatus.Stopped;
        }

        /// <summary>
        /// Returns Disabled when there is no matching row, the value is empty, the value is not
        /// Auto, Manual or Disabled, or the query fails.
        /// </summary>
        public static ServiceStartMode GetServiceStartUpType(string serviceName)
        {
            var startupType = ServiceStartMode.Disabled;

            try
            {
                // Escapes backslashes before quotes for the WQL string literal; doing quotes first
                // would double the backslashes just added. For example, my'svc becomes my\'svc.
                var escapedServiceName = (serviceName ?? string.Empty).Replace("\\", "\\\\").Replace("'", "\\'");

                // This query will only retrieve the property startMode for the service "serviceName" 
                var query = new ProviderDataQuery("Select StartMode From Win32_Service Where Name='" + escapedServiceName + "'");
                while (query.MoveNext())
                {
                    string currentStartUpType = query.ReadString("StartMode");
                    if(String.IsNullOrEmpty(currentStartUpType))
                        break;

                    // The comparison ignores case and surrounding spaces, so " Auto " maps to
                    // Automatic; values such as Boot or System keep the Disabled default.
                    switch (currentStartUpType.Trim().ToLower())
                    {
                        case "auto":
                            startupType = ServiceStartMode.Automatic;
                            break;
                        case "disabled":
                            startupType = ServiceStartMode.Disabled;
                            break;
                        case "manual":
                            startupType = ServiceStartMode.Manual;
                            break;
                    }
                    // Only the first returned row is used.
                    break;
                }
            }
            catch (Exception e)
            {
                LOG.Error(string.Format("Error while getting ServiceStartUpType for service : {0}, Due to which it sending ServiceStartMode : {1} \nException : {2}",
                            serviceName, Convert.ToString(ServiceStartMode.Disabled), e));
            }

            return startupType;
        }

        /// <summary>
        /// Calls Start only when the service is not already Running and does not wait for it to
        /// reach Running; errors from Start are logged, not rethrown.
        /// </summary>
        public static void StartService(string serviceName)
        {
            try
            {
                var sc = new ServiceController(serviceName);
                if (sc != null)
                {
                    if (sc.Status != ServiceControllerStatus.Running)
                        sc.Start();
                    else
                        LOG.Info(string.Format("{0} service is in running state", serviceName));
                }
                else
                {
                    throw new Exception(string.Format("Error while obtain a handle to the ServiceController for service {0}.", serviceName));
                }
            }
            catch (Exception e)
            {
                LOG.Error(e);
            }
        }
    }
}
